namespace Example
{
    public static partial class Program
    {
        private static int RunAssets(string folder)
        {
            return 1;
        }
    }
}

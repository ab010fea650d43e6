/*
 * Adds a string-field overload that fixes the form's text encoding to UTF-8.
 */
using System.Text;

namespace Tornelia.Stone.Network
{
	public static class IWWWFormExtensions
	{
		public static void AddField(this StoneWWWForm form, string fieldName, string value)
		{
			form.AddField(fieldName, value, Encoding.UTF8);
		}
	}
}

/*
 * Describes one part of an asset pack as a list of Asset records. Each record holds an id, a size,
 * a quality flag, MD5 bytes and a data buffer, with an offset and a length kept beside that
 * buffer. Both classes override ToString to build multi-line dumps for logs.
 */
using System.Collections.Generic;

namespace Tornelia.Stone.Resources.Internal
{
	internal class AssetPackPart
	{
		public class Asset
		{
			public uint 	Id { get; set; }
			public uint 	Size { get; set; }
			public uint 	QualityFlag { get; set; }
			public byte[]	Md5 { get; set; }
			public byte[]	Data { get; set; }
			public int 		DataOffset { get; set; }
			public int 		DataLength { get; set; }
            
            /// <summary>
            /// Prints base.ToString() first, then five name/value lines. Md5 and Data print as the
            /// byte-array type name, because string.Format calls ToString on them. DataOffset and
            /// DataLength are not printed.
            /// </summary>
            public override string ToString()
                {
                    return string.Format("[{0}]\n" +
                        "{1}: {2}\n{3}: {4}\n{5}: {6}\n{7}: {8}\n{9}: {10}\n",
                        base.ToString(),
                        "Id",
                        Id,
                        "Size",
                        Size,
                        "QualityFlag",
                        QualityFlag,
                        "Md5",
                        Md5,
                        "Data",
                        Data
                    );
                }

		}

        /// <summary>
        /// Assets prints as the List type name, not as its items, so use Asset.ToString to see the
        /// entries.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[{0}]\n" +
                "{1}: {2}\n",
                base.ToString(),
                "Assets",
                Assets
            );
        }

		public List<Asset> Assets { get; set; }
	}
}

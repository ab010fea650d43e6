/*
 * Collects text, integer and binary form fields in three separate lists and converts them into a
 * Unity WWWForm on demand. Names and values are checked as they are added; invalid input is logged
 * as a warning and dropped instead of thrown. Both request implementations call ToUnityWWWForm, so
 * the Unity form is the single encoding step for request bodies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Tornelia.Stone.Logging;

namespace Tornelia.Stone.Network
{
	public class StoneWWWForm
	{
		private struct BinaryData
		{
			public string fieldName;

			public byte[] contents;

			public string fileName;

			public string mimeType;
		}

		private struct Field
		{
			public string fieldName;

			public string value;

			public Encoding encoding;
		}

		private struct FieldInt
		{
			public string fieldName;

			public int value;
		}

		private readonly List<Field> _fields = new List<Field>();

		private readonly List<FieldInt> _intFields = new List<FieldInt>();

		private readonly List<BinaryData> _binaryData = new List<BinaryData>();

		/// <summary>
		/// Becomes true once any binary part is accepted. The .NET request uses it to choose the
		/// form's multipart Content-Type over url-encoding.
		/// </summary>
		public bool HasBinaryData
		{
			get
			{
				return _binaryData.Any();
			}
		}

		public void AddField(string fieldName, string value, Encoding encoding)
		{
			if (string.IsNullOrEmpty(fieldName))
			{
				Log.Warning("www form field name is empty");
				return;
			}
			// An empty string value is accepted; only null is rejected.
			if (value == null)
			{
				Log.Warning($"www form field {fieldName} is empty");
				return;
			}
			_fields.Add(new Field
			{
				fieldName = fieldName,
				value = value,
				encoding = encoding
			});
		}

		/// <summary>
		/// No value check is needed here because an int is never null.
		/// </summary>
		public void AddField(string fieldName, int value)
		{
			if (string.IsNullOrEmpty(fieldName))
			{
				Log.Warning("www form field name is empty");
				return;
			}
			_intFields.Add(new FieldInt
			{
				fieldName = fieldName,
				value = value
			});
		}

		public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
		{
			if (string.IsNullOrEmpty(fieldName))
			{
				Log.Warning("www form field name is empty");
				return;
			}
			// An empty array is accepted; only null is dropped. fileName and mimeType may stay
			// null and are passed on as given.
			if (contents == null)
			{
				Log.Warning($"www binary form field {fieldName} is empty");
				return;
			}
			_binaryData.Add(new BinaryData
			{
				fieldName = fieldName,
				contents = contents,
				fileName = fileName,
				mimeType = mimeType
			});
		}

		/// <summary>
		/// Builds a fresh Unity form on every call. Fields are added grouped by kind (all text,
		/// then all integers, then all binary), so the output order can differ from the order of
		/// the Add calls. For example, AddField("a", 1) followed by AddField("b", "x") yields b
		/// before a.
		/// </summary>
		public UnityEngine.WWWForm ToUnityWWWForm()
		{
			UnityEngine.WWWForm wWWForm = new UnityEngine.WWWForm();
			foreach (Field _field in _fields)
			{
				wWWForm.AddField(_field.fieldName, _field.value, _field.encoding);
			}
			foreach (FieldInt _intField in _intFields)
			{
				wWWForm.AddField(_intField.fieldName, _intField.value);
			}
			foreach (BinaryData _binaryDatum in _binaryData)
			{
				wWWForm.AddBinaryData(_binaryDatum.fieldName, _binaryDatum.contents, _binaryDatum.fileName, _binaryDatum.mimeType);
			}
			return wWWForm;
		}
	}
}

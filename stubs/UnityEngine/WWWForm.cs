/*
 * Stand-in for the Unity engine's WWWForm: collects fields and encodes them as a request body,
 * url-encoded while there is no binary part, multipart/form-data with its boundary once there is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;

namespace UnityEngine
{
    public class WWWForm
    {
        private sealed class Part
        {
            public string Name;
            public byte[] Value;
            public string FileName;
            public string MimeType;
        }

        private readonly List<Part> _parts = new List<Part>();
        private readonly string _boundary = "StoneFormBoundary" + Guid.NewGuid().ToString("N");
        private bool _hasBinary;

        /// <summary>
        /// Unity's WWWForm also has a two-argument AddField(string, string) that defaults to UTF-8.
        /// This stub lacks it, so each string field needs an explicit encoding.
        /// </summary>
        public void AddField(string fieldName, string value, Encoding e)
        {
            _parts.Add(new Part { Name = fieldName, Value = e.GetBytes(value) });
        }

        public void AddField(string fieldName, int i)
        {
            AddField(fieldName, i.ToString(), Encoding.UTF8);
        }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            _hasBinary = true;
            _parts.Add(new Part { Name = fieldName, Value = contents, FileName = fileName ?? fieldName, MimeType = mimeType ?? "application/octet-stream" });
        }

        public Dictionary<string, string> headers
        {
            get
            {
                return new Dictionary<string, string>
                {
                    { "Content-Type", _hasBinary ? "multipart/form-data; boundary=" + _boundary : "application/x-www-form-urlencoded" }
                };
            }
        }

        public byte[] data
        {
            get
            {
                var body = new MemoryStream();
                for (int i = 0; i < _parts.Count; i++)
                {
                    Part part = _parts[i];
                    if (!_hasBinary)
                    {
                        Write(body, (i > 0 ? "&" : "") + HttpUtility.UrlEncode(part.Name) + "=" + HttpUtility.UrlEncode(part.Value));
                        continue;
                    }
                    Write(body, "--" + _boundary + "\r\nContent-Disposition: form-data; name=\"" + part.Name + "\"");
                    Write(body, part.FileName != null ? "; filename=\"" + part.FileName + "\"\r\nContent-Type: " + part.MimeType + "\r\n\r\n" : "\r\n\r\n");
                    body.Write(part.Value, 0, part.Value.Length);
                    Write(body, "\r\n");
                }
                if (_hasBinary)
                {
                    Write(body, "--" + _boundary + "--\r\n");
                }
                return body.ToArray();
            }
        }

        private static void Write(Stream body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.Write(bytes, 0, bytes.Length);
        }
    }
}

/*
 * Unity download handler that copies each received chunk into one caller-supplied array instead of
 * allocating, and counts the bytes written. Prepare must run before a download: it marks the
 * handler in use and rewinds the write position. Without it every chunk is refused, which aborts
 * the request. Reset frees the handler for the next Prepare. GetData returns the whole array,
 * including old bytes past GetLength.
 */
using System;
using Tornelia.Stone.Logging;
using UnityEngine.Networking;

namespace Tornelia.Stone.Utils
{
    public class DownloadHandlerGCFree : DownloadHandlerScript
    {
        /// <summary>
        /// 17 &lt;&lt; 20 is 17 × 1,048,576 bytes; it is checked only against the announced content
        /// length.
        /// </summary>
        public const int BUFFER_SIZE = 17 << 20;

        private byte[] _data;
        private int _currentPosition = 0;
        private bool _isInUse = false;
        private object _sync = new object();

        public DownloadHandlerGCFree(byte[] preallcoatedBuffer, byte[] dataArray) 
        {
            // dataArray becomes the write target and must be large enough for the whole download.
            this._data = dataArray;
        }

        protected override byte[] GetData()
        {
            return _data;
        }

        public int GetLength()
        {
            Log.Message(MessageType.Debug, "Returning length: " + _currentPosition);
            return _currentPosition;
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            if (!_isInUse)
            {
                Log.Error("DownloadHandlerGCFree started receiving data but was not prepeared for it!");
                return false;
            }
            // Writes at the running offset; a payload that overruns _data makes Array.Copy throw.
            Array.Copy(data, 0, _data, _currentPosition, dataLength);
            _currentPosition += dataLength;
            Log.Message(MessageType.Debug, "Increasing current position to: " + _currentPosition);
            base.ReceiveData(data, dataLength);
            return true;
        }

        protected override void ReceiveContentLength(int contentLength)
        {
            Log.Message(MessageType.Debug,"Received content length: " + contentLength + " isInUse: " + _isInUse);
            // A content length that arrives while the handler is not prepared is ignored.
            if (!_isInUse)
            {
                return;
            }
            // The check uses BUFFER_SIZE rather than the supplied array's length, and an oversize
            // is only logged.
            if (contentLength > BUFFER_SIZE)
            {
                Log.Error("DownloadHandlerGCFree Buffer too small!", " Buffer size was: ", BUFFER_SIZE, " expected data size: ", contentLength);
            }
            base.ReceiveContentLength(contentLength);
        }

        public void Reset()
        {
            lock (_sync)
            {
                _isInUse = false;
            }
        }

        public void Prepare()
        {
            // The lock makes the in-use check and the claim one step, so only one caller can
            // prepare the handler. A second Prepare before Reset is logged and leaves the position
            // unchanged.
            lock (_sync)
            {
                if (_isInUse)
                {
                    Log.Error("This DownloadHandlerGCFree was already in use!");
                    return;
                }

                _isInUse = true;
                _currentPosition = 0;
            }
        }
    }
}

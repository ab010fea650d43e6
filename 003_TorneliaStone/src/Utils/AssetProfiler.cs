/*
 * Collects timed checkpoints per integer id and writes them to the debug log. Each Mark records
 * the seconds since the previous Mark on the same id and then restarts that id's stopwatch. A
 * session's steps therefore add up to the time between its first and last Mark. Sessions live in a
 * static dictionary with no locking and are never removed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Tornelia.Stone.Logging;

namespace Tornelia.Stone.Utils
{
    public static class AssetProfiler
    {
        public static bool IsProfilingEnabled = false;
        private static readonly Dictionary<int, Session> Sessions = new Dictionary<int, Session>();

        private class Session
        {
            private struct Message
            {
                public double Time;
                public string Msg;
            }

            private readonly int _id;
            private Stopwatch _watch;
            private readonly List<Message> _messages = new List<Message>();

            public Session(int id)
            {
                _id = id;
            }

            public void Mark(string message)
            {
                // The stopwatch starts lazily on the first Mark, so the first recorded step
                // measures almost nothing.
                if (_watch == null) _watch = Stopwatch.StartNew();

                _messages.Add(new Message { Msg = message, Time = _watch.Elapsed.TotalSeconds });
                // Restarting after each record makes every Time an interval since the previous
                // Mark, not a running total.
                _watch.Reset();
                _watch.Start();
            }

            public override string ToString()
            {
                double sessionTime = 0;
                string result = $"!- Session for id {_id} started -!";
                foreach (var message in _messages)
                {
                    result += $"!- Step : {message.Msg}, Time: {message.Time}s \r\n";
                    // The finishing total is the sum of these intervals.
                    sessionTime += message.Time;
                }

                result += $"!- Session for id Finished {sessionTime} -!";

                return result;
            }
        }

        public static void Mark(int id, string message = null)
        {
            Session session;
            if (!Sessions.TryGetValue(id, out session))
            {
                Sessions[id] = new Session(id);
                session = Sessions[id];
            }

            session.Mark(message);
        }

        public static void Log(int id = 0)
        {
            Session session;
            // An id of 0 means all sessions, so a session marked with id 0 is printed only
            // together with the others.
            if (id == 0)
            {
                StringBuilder builder = new StringBuilder();
                foreach (var session1 in Sessions)
                {
                    builder.AppendLine(session1.Value.ToString());
                }

                Tornelia.Stone.Logging.Log.Message(MessageType.Debug, builder);
                return;
            }

            // An unknown id logs nothing.
            if (!Sessions.TryGetValue(id, out session))
            {
                return;
            }

            Tornelia.Stone.Logging.Log.Message(MessageType.Debug, session.ToString());
        }
    }
}

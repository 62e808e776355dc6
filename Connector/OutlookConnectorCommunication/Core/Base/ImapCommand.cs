using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Zaltavex.OutlookConnectorCommunication.Enums;
using Zaltavex.OutlookConnectorCommunication.Requests.Base;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Core.Base
{
    /// <summary>
    /// One IMAP command and its reply. ImapClient sends GetCommandString, then hands every line
    /// it reads to SetResponse and every literal to SetData; the command moves its own state.
    /// Untagged replies are gathered whole (literals included) and given to OnUntagged.
    /// </summary>
    public abstract class ImapCommand
    {
        private StringBuilder m_partial;
        private List<byte[]> m_literals;

        public string Name
        {
            get { return GetType().Name; }
        }

        public string Tag { get; private set; }

        public CommandState CurrentCommandState { get; protected set; }

        /// <summary>
        /// The folder the command works on; with FolderDependent the client selects it first.
        /// </summary>
        public Folder ParentFolder { get; protected set; }

        public bool FolderDependent { get; protected set; }

        public ImapRequest ParentRequest { get; set; }

        public int ExpectedDataSize { get; protected set; }

        /// <summary>
        /// False for commands carrying credentials: AlternativeLog is logged instead.
        /// </summary>
        public bool IsLogged { get; protected set; }

        public string AlternativeLog { get; protected set; }

        public int TotalTimeSendingOnNetwork { get; set; }

        public int TotalTimeReceivingOnNetwork { get; set; }

        protected ImapCommand()
        {
            IsLogged = true;
            AlternativeLog = string.Empty;
        }

        public void SetTag(string tag)
        {
            Tag = tag;
        }

        /// <summary>
        /// Called before each run, so a command retried after a reconnect starts over.
        /// </summary>
        public virtual void InitializeCommandState()
        {
            CurrentCommandState = CommandState.Created;
            m_partial = null;
            m_literals = null;
        }

        /// <summary>
        /// The tagged command line; a command in the Continue state sends its next line instead.
        /// </summary>
        public virtual string GetCommandString()
        {
            return string.Format("{0} {1}", Tag, CommandText);
        }

        protected abstract string CommandText { get; }

        public virtual byte[] GetData(out int validBytes)
        {
            validBytes = 0;
            CurrentCommandState = CommandState.DataDepleted;
            return new byte[0];
        }

        public void SetData(byte[] data)
        {
            m_literals.Add(data ?? new byte[0]);
            CurrentCommandState = CommandState.DataDone;
        }

        public void SetResponse(string line)
        {
            if (line == null)
            {
                CurrentCommandState = CommandState.Disconnected;
                return;
            }
            if (m_partial != null || line.StartsWith("* "))
            {
                if (m_partial == null)
                {
                    m_partial = new StringBuilder();
                    m_literals = new List<byte[]>();
                }
                m_partial.Append(line);
                Match literal = Regex.Match(line, @"\{(\d+)\}$");
                if (literal.Success)
                {
                    ExpectedDataSize = int.Parse(literal.Groups[1].Value);
                    CurrentCommandState = CommandState.DataExpected;
                    return;
                }
                string text = m_partial.ToString().Substring(2);
                List<byte[]> literals = m_literals;
                m_partial = null;
                CurrentCommandState = CommandState.InProgress;
                OnUntagged(text, literals);
                return;
            }
            if (line.StartsWith("+"))
            {
                OnContinuation(line.Substring(1).Trim());
                return;
            }
            if (Tag != null && line.StartsWith(Tag + " "))
            {
                string text = line.Substring(Tag.Length + 1);
                string status = text.Split(' ')[0].ToUpperInvariant();
                if (status == "OK")
                {
                    CurrentCommandState = CommandState.Completed;
                    OnCompleted(text);
                }
                else if (status == "NO")
                {
                    CurrentCommandState = CommandState.NoCommand;
                }
                else if (status == "BAD")
                {
                    CurrentCommandState = CommandState.BadCommand;
                }
                else
                {
                    CurrentCommandState = CommandState.Error;
                }
                return;
            }
            CurrentCommandState = CommandState.InProgress;
        }

        /// <summary>
        /// An untagged reply without its "* ", with the literals it carried in order.
        /// </summary>
        protected virtual void OnUntagged(string response, List<byte[]> literals)
        {
        }

        /// <summary>
        /// A "+" continuation request; commands that expect none fail on it.
        /// </summary>
        protected virtual void OnContinuation(string text)
        {
            CurrentCommandState = CommandState.Error;
        }

        /// <summary>
        /// The tagged OK, with the text after the tag, e.g. "OK [APPENDUID 1 5] done".
        /// </summary>
        protected virtual void OnCompleted(string text)
        {
        }

        /// <summary>
        /// An IMAP string argument: quoted, with backslash and quote escaped.
        /// </summary>
        protected static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}

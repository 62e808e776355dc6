/*
 * Base for one install or uninstall step: subclasses implement Commit, may override the empty
 * Rollback, and report progress and errors through protected fields exposed as read-only
 * properties.
 */
using System;

namespace Setup.Core.InstallActions.Base {
	public abstract class InstallAction {
		protected Boolean m_isAborted;
		protected Boolean m_isFinished;
		protected Boolean m_commit;
		protected String m_currentAction;
		protected String m_initMessage;
		protected String m_lastError;

		public abstract void Commit();

		public Boolean IsAborted { get { return m_isAborted; } }
		public String InitMessage { get { return m_initMessage; } }
		public String LastError { get { return m_lastError; } }
		public Boolean IsFinished { get { return m_isFinished; } }
		public String CurrentAction { get { return m_currentAction; } }

		/// <summary>
		/// The message is logged as soon as the action is constructed, before any Commit runs.
		/// </summary>
		public InstallAction(String initMessage) {
			m_initMessage = initMessage;
			Log.Instance.Write(m_initMessage);
		}

		public virtual void Rollback() { }
	}
}

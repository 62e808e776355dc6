/*
 * Base for wizard pages: a UserControl that exposes button-enable flags, a caption and page-type
 * flags to the hosting wizard, plus virtual hooks that subclasses override. Pages talk back to the
 * host only through four Action events. Each event is guarded by m_locker and raised by copying
 * the delegate under the lock and invoking it outside. It also implements ICertificateValidation
 * by showing a modal certificate dialog on the UI thread, so a page can be handed to ImapTest as
 * its validator.
 */
using DeployOutlookAddIn.Forms;
using Zaltavex.OutlookConnectorDefs.Interfaces.Certificates;
using Zaltavex.OutlookConnectorDefs.Objects;
using Setup.Core;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Setup.Forms.WizardPages.Base
{
    public class Page : UserControl, ILocalizable, ICertificateValidation
    {
        #region event

        /// <summary>
        /// Add and remove take m_locker, so subscriptions from different threads don't lose updates
        /// to the multicast delegate.
        /// </summary>
        public event Action ButtonsChanged
        {
            add
            {
                lock (m_locker)
                {
                    m_buttonsChanged += value;
                }
            }
            remove
            {
                lock (m_locker)
                {
                    m_buttonsChanged -= value;
                }
            }
        }

        public event Action PageSwitchRequested
        {
            add
            {
                lock (m_locker)
                {
                    m_pageSwitchRequested += value;
                }
            }
            remove
            {
                lock (m_locker)
                {
                    m_pageSwitchRequested -= value;
                }
            }
        }

        public event Action InstallationFinished
        {
            add
            {
                lock (m_locker)
                {
                    m_installationFinished += value;
                }
            }
            remove
            {
                lock (m_locker)
                {
                    m_installationFinished -= value;
                }
            }
        }

        public event Action ActionCompleted
        {
            add
            {
                lock (m_locker)
                {
                    m_actionCompleted += value;
                }
            }
            remove
            {
                lock (m_locker)
                {
                    m_actionCompleted -= value;
                }
            }
        }

        #endregion event

        /// <summary>
        /// All three buttons start enabled. Subclasses change them through ChangeButtons so the
        /// host is notified.
        /// </summary>
        protected bool m_btnBack = true;
        protected bool m_btnNext = true;
        protected bool m_btnCancel = true;
        protected Action m_buttonsChanged;
        protected Action m_installationFinished;
        protected Action m_pageSwitchRequested;
        protected Action m_actionCompleted;

        protected string m_caption;

        /// <summary>
        /// m_isAction and m_isLastPage are only read through properties here; subclasses set them.
        /// </summary>
        protected bool m_isAction;

        protected bool m_isLastPage = false;

        protected readonly object m_locker = new object();
        protected Regex RgxEmail = new Regex(".+?@.+?");

        private IContainer components;

        /// <summary>
        /// Registers with the localizer at construction. Init also calls Localize itself, then logs
        /// the caption.
        /// </summary>
        public Page()
        {
            InitializeComponent();
            Localizer.Instance.RegisterForLocalization(this);
        }

        public string Caption
        {
            get
            {
                return m_caption;
            }
        }

        public bool IsAction
        {
            get
            {
                return m_isAction;
            }
        }

        public bool RetryAction { get; protected set; }

        public bool BtnBack
        {
            get
            {
                return m_btnBack;
            }
        }

        public bool BtnNext
        {
            get
            {
                return m_btnNext;
            }
        }

        public bool BtnCancel
        {
            get
            {
                return m_btnCancel;
            }
        }

        public bool IsLastPage
        {
            get
            {
                return m_isLastPage;
            }
        }

        /// <summary>
        /// The virtual hooks do nothing by default. SkipBack defaults to false and ValidatePage to
        /// true, so a plain page declines skipping and always validates.
        /// </summary>
        public virtual void Next()
        {
        }

        public virtual bool SkipBack()
        {
            return false;
        }

        public virtual void SaveInput()
        {
        }

        public virtual void Action()
        {
        }

        public virtual bool ValidatePage()
        {
            return true;
        }

        public virtual void Init()
        {
            Localize();
            Log.Instance.Write(string.Format("Initialized page {0}", Caption));
        }

        public virtual void RefreshPage()
        {
        }

        /// <summary>
        /// One bool sets all three buttons alike; for example, ChangeButtons(false) disables Next,
        /// Back and Cancel together.
        /// </summary>
        protected void ChangeButtons(bool all)
        {
            ChangeButtons(all, all, all);
        }

        /// <summary>
        /// The parameter order is next, back, cancel. All three flags are set before a single
        /// ButtonsChanged is raised.
        /// </summary>
        protected void ChangeButtons(bool next, bool back, bool cancel)
        {
            m_btnNext = next;
            m_btnBack = back;
            m_btnCancel = cancel;
            OnButtonsChanged();
        }

        /// <summary>
        /// Copying the delegate under the lock and calling it outside means a handler that
        /// subscribes or unsubscribes can't deadlock. It also means a concurrent removal can't null
        /// the delegate between the check and the call. Handlers run on the raising thread.
        /// </summary>
        protected void OnButtonsChanged()
        {
            Action buttonsChanged;
            lock (m_locker)
            {
                buttonsChanged = m_buttonsChanged;
            }
            if (buttonsChanged != null)
            {
                buttonsChanged();
            }
        }

        protected void OnInstallationFinished()
        {
            Action installationFinished;
            lock (m_locker)
            {
                installationFinished = m_installationFinished;
            }
            if (installationFinished != null)
            {
                installationFinished();
            }
        }

        protected void OnPageSwitchRequested()
        {
            Action pageSwitchRequest;
            lock (m_locker)
            {
                pageSwitchRequest = m_pageSwitchRequested;
            }
            if (pageSwitchRequest != null)
            {
                pageSwitchRequest();
            }
        }

        protected void OnActionCompleted()
        {
            Action actionCompleted;
            lock (m_locker)
            {
                actionCompleted = m_actionCompleted;
            }
            if (actionCompleted != null)
            {
                actionCompleted();
            }
        }

        /// <summary>
        /// Formats labels: Colon("Name") gives "Name:", and Dots("Loading") gives "Loading ...".
        /// </summary>
        protected string Colon(string text)
        {
            return string.Format("{0}:", text);
        }

        protected string Dots(string text)
        {
            return string.Format("{0} ...", text);
        }

        public virtual void Localize()
        {

        }

        /// <summary>
        /// May be called from a non-UI thread, such as a connection test's TLS validation.
        /// InvokeRequired then re-runs the method on the control's UI thread through Invoke, which
        /// blocks the caller until the user closes the dialog.
        /// </summary>
        public CertificateValidationResult TrustCertificate(CertificateInfo certificateInfo)
        {
            if (InvokeRequired)
            {
                return (CertificateValidationResult)Invoke((Func<CertificateInfo, CertificateValidationResult>)(s => TrustCertificate(s)), certificateInfo);
            }
            CertificateValidationResult certificateValidationResult = null;
            // The dialog's Result is read inside the using block, before the dialog is disposed.
            using (var trustCertificateWindow = new FormInvalidCertificate(certificateInfo))
            {
                trustCertificateWindow.ShowDialog();
                certificateValidationResult = trustCertificateWindow.Result;
            }
            return certificateValidationResult;
        }

        #region WINFORMS

        /// <summary>
        /// Standard designer disposal: components are released only on an explicit Dispose, not
        /// from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        #endregion WINFORMS
    }
}

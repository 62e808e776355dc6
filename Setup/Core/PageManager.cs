using System;
using System.Collections.Generic;
using Setup.Forms.WizardPages;
using Setup.Forms.WizardPages.Base;


namespace Setup.Core
{
    /// <summary>
    /// Wizard pages manager.
    /// </summary>
    public class PageManager
    {
        /// <summary>
        /// Page definitions for the setup library navigation. These pages must be present
        /// in the initial page list.
        /// </summary>
        public enum Pages
        {
            /// <summary>
            /// Specify install folder.
            /// </summary>
            Folder,

            /// <summary>
            /// Accept EULA.
            /// </summary>
            License,

            /// <summary>
            /// Install progressbar.
            /// </summary>
            Progress,

            /// <summary>
            /// Reinstall / modify.
            /// </summary>
            Reinstall,

            /// <summary>
            /// Installed profile info.
            /// </summary>
            Summary,

            /// <summary>
            /// First page in a row, select language.
            /// </summary>
            Welcome,

            /// <summary>
            /// Detected outlook version.
            /// </summary>
            Version,

            /// <summary>
            /// Smart discover attempt.
            /// </summary>
            SmartDiscover,

            /// <summary>
            /// Ask for username + password.
            /// </summary>
            Credentials,

            /// <summary>
            /// Ask for SMTP username/password.
            /// </summary>
            CredentialsOut,

            /// <summary>
            /// Ask for POP3 username/password, PageCredentialsOut does not popup if 
            /// SMTP username is the same as POP3 username.
            /// </summary>
            CredentialsPop,

            /// <summary>
            /// New profile install behaviour.
            /// </summary>
            Profile,

            /// <summary>
            /// .Net 4 required.
            /// </summary>
            Prerequisities,

            /// <summary>
            /// Profile was not created. This page should not be skipped to show error message.
            /// </summary>
            Fail
        }

        /// <summary>
        /// Created in the static constructor, so the single instance exists before the first access
        /// to Instance and needs no locking.
        /// </summary>
        private static readonly PageManager instance;

        static PageManager()
        {
            instance = new PageManager();
        }

        private PageManager()
        {

        }

        /// <summary>
        /// Provides access to PageManager singleton.
        /// </summary>
        public static PageManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Indicates current page.
        /// </summary>
        private Page m_currentPage;

        /// <summary>
        /// Gets the current page.
        /// </summary>
        public Page CurrentPage
        {
            get
            {
                return m_currentPage;
            }
        }

        /// <summary>
        /// Page type management source.
        /// </summary>
        private Dictionary<Pages, Page> m_sourcePages = new Dictionary<Pages, Page>();

        /// <summary>
        /// Page type management run time history.
        /// </summary>
        private Stack<Pages> m_pageHistory = new Stack<Pages>();

        /// <summary>
        /// Reset to false on every SetCurrentPage call and set to true only when the page was
        /// actually switched, so callers can tell a refused switch from a real one.
        /// </summary>
        private bool m_currentPageInstalled;

        /// <summary>
        /// Gets whether the current page was opened now
        /// We need to set next page when SetActivePage event was called also on first install page,
        /// because language changed event may pop this page back.
        /// </summary>
        public bool CurrentPageInstalled
        {
            get
            {
                return m_currentPageInstalled;
            }
        }

        private readonly object m_locker = new object();

        /// <summary>
        /// Page initialization, used if no other system to dynamically load pages exists.
        /// </summary>
        public void Initialize()
        {
            // Every value of Pages gets one entry; Add throws on a duplicate key, so calling
            // Initialize twice would fail.
            Log.Instance.Write("Initializing page manager ...");
            m_sourcePages.Add(Pages.Folder, new PageFolder());
            m_sourcePages.Add(Pages.SmartDiscover, new PageSmartDiscover());
            m_sourcePages.Add(Pages.License, new PageLicense());
            m_sourcePages.Add(Pages.Reinstall, new PageReinstall());
            m_sourcePages.Add(Pages.Welcome, new PageWelcome());
            m_sourcePages.Add(Pages.Version, new PageVersion());
            m_sourcePages.Add(Pages.Profile, new PageProfile());
            m_sourcePages.Add(Pages.Credentials, new PageCredentials());
            m_sourcePages.Add(Pages.CredentialsOut, new PageCredentialsOut());
            m_sourcePages.Add(Pages.CredentialsPop, new PageCredentialsPop());
            m_sourcePages.Add(Pages.Prerequisities, new PagePrerequisities());
            m_sourcePages.Add(Pages.Progress, new PageProgress());
            m_sourcePages.Add(Pages.Summary, new PageSummary());
            m_sourcePages.Add(Pages.Fail, new PageFail());

            // Silent mode leaves CurrentPage null and the history empty, so no page is shown.
            if (Installer.Instance.Arguments.ArgSilent)
            {
                Log.Instance.Write("Skipping installation of first page in silent mode");
                return;
            }

            // Administrative install shows Folder, or Progress when passive. Otherwise an install
            // sequence goes straight to Progress, passive mode goes to SmartDiscover with SSO and
            // to Progress without it, and interactive mode opens at Welcome for a new install or
            // new profile and at Reinstall for anything else.
            Pages startPage = (Installer.Instance.Arguments.ArgAdministrativeInstall ?
                (Installer.Instance.Arguments.ArgPassive ? Pages.Progress : Pages.Folder) :
                (Installer.Instance.Arguments.ArgInstallSequence ?
                    Pages.Progress :
                    (Installer.Instance.Arguments.ArgPassive ?
                        (Installer.Instance.Arguments.ArgSso ? Pages.SmartDiscover : Pages.Progress) :
                        (Installer.Instance.Config.InitializeAs == InstallerConfig.Initialization.NewInstall ||
                            Installer.Instance.Config.InitializeAs == InstallerConfig.Initialization.NewProfile ?
                                Pages.Welcome :
                                Pages.Reinstall))));

            this.SetCurrentPage(startPage);
        }

        /// <summary>
        /// Set page.
        /// </summary>
        /// <param name="page">The page.</param>
        public void SetCurrentPage(PageManager.Pages page)
        {
            // Once the current page is marked last, every further switch is ignored, so nothing
            // can navigate away from it.
            m_currentPageInstalled = false;
            if (m_currentPage != null && m_currentPage.IsLastPage)
            {
                Log.Instance.Write(String.Format("Skipping installation of {0} page.", page));
                return;
            }

            // An unregistered page ends the installation instead of leaving the wizard on a page
            // it cannot show.
            if (!m_sourcePages.ContainsKey(page))
            {
                Log.Instance.Write(String.Format("Missing page {0}. Installation failed.", page));
                Installer.Instance.Installation.Fail();
                return;
            }

            m_currentPage = m_sourcePages[page];
            m_currentPageInstalled = true;
            // Every successful switch is pushed, so going back returns to the page shown before
            // this one.
            m_pageHistory.Push(page);
            Log.Instance.Write(String.Format("Page {0} set as current page.", page));
        }

        /// <summary>
        /// Page history go back.
        /// </summary>
        public void PageHistoryGoBack()
        {
            // Input is saved before each page is left, and the loop keeps popping while the page
            // it lands on asks to be skipped. When the history runs out, Peek throws
            // InvalidOperationException, which is logged, and the wizard stays where the loop
            // stopped.
            try
            {
                do
                {
                    m_currentPage.SaveInput();
                    m_pageHistory.Pop();
                    m_currentPage = m_sourcePages[m_pageHistory.Peek()];
                }
                while (m_currentPage.SkipBack());
            }
            catch (InvalidOperationException e)
            {
                Log.Instance.Write(String.Format("Failed to move back in page history: {0}", e.ToString()));
            }
        }

        /// <summary>
        /// review properties of available wizard pages
        /// </summary>
        /// <returns>IEnumerable collection of available pages</returns>
        public System.Collections.IEnumerable AvailablePages()
        {
            // Yields pages in dictionary enumeration order, which is not guaranteed to match the
            // Pages enum order.
            foreach (var page in m_sourcePages)
            {
                yield return page.Value;
            }
        }
    }
}

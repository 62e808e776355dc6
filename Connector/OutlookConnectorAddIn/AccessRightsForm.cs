using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Setup.Core;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorCore.Core.Operations;
using Zaltavex.OutlookConnectorCore.Core.Operations.Arguments;
using Zaltavex.OutlookConnectorCore.Core.Operations.Base;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// The access-rights form of one folder (the ribbon's Sharing): the users the folder is shared
    /// with (FetchAcl) and whether its rights are inherited, a check box per right of the selected
    /// user, grouped items and folders. A user is added from the contacts GetAclContacts loads
    /// (subscribed and suggested) or by address, changed or removed; OK applies the changes
    /// (SetAcl); checking the inherit box makes the folder inherit its parent's rights (InheritAcl).
    /// Created on the add-in's UI thread; the operations finish on their worker threads and hand
    /// their results to the form's thread. A control's name is the key of its text.
    /// </summary>
    public class AccessRightsForm : Form
    {
        /// <summary>
        /// The rights of each group: the key of the check box's text and the FolderRights property.
        /// </summary>
        private static readonly string[][] c_itemRights =
        {
            new[] { "AR_CB_READ", "ItemsRead" }, new[] { "AR_CB_WRITE", "ItemsWrite" }, new[] { "AR_CB_MODIFY", "ItemsModify" },
            new[] { "AR_CB_DELETE", "ItemsDelete" }, new[] { "AR_CB_ADMIN", "Administer" }
        };
        private static readonly string[][] c_folderRights =
        {
            new[] { "AR_CBF_READ", "FolderRead" }, new[] { "AR_CBF_WRITE", "FolderWrite" }, new[] { "AR_CBF_DELETE", "FolderDelete" }
        };

        private readonly Folder m_folder;
        private readonly ListBox m_users = new ListBox { Name = "Users", Location = new Point(8, 8), Size = new Size(200, 180), DisplayMember = "Email" };
        private readonly ComboBox m_address = new ComboBox { Name = "Address", Location = new Point(8, 194), Width = 200 };
        private readonly CheckBox m_inherit = new CheckBox { Name = "AR_CB_INHERIT", Location = new Point(8, 256), Width = 404 };
        private readonly List<CheckBox> m_rights = new List<CheckBox>();
        /// <summary>
        /// The rights string of each user as read, to find what OK changes.
        /// </summary>
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool m_filling;
        private Logger.Helper m_log = new Logger.Helper("Sharing");

        public AccessRightsForm(Folder folder)
        {
            m_folder = folder;
            Text = Setup.Core.Tools.SafeStringFormat(Localized("AR_CAPTION"), folder.DisplayPath);
            ClientSize = new Size(420, 318);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            var add = new Button { Name = "AR_BTN_ADD", Location = new Point(8, 222), Width = 96 };
            var remove = new Button { Name = "AR_BTN_REMOVE", Location = new Point(112, 222), Width = 96 };
            var ok = new Button { Name = "BTN_OK", Location = new Point(256, 288) };
            var cancel = new Button { Name = "BTN_CANCEL", Location = new Point(337, 288) };
            Controls.AddRange(new Control[]
            {
                m_users, m_address, add, remove, Rights("AR_GB_ITEMS", new Point(216, 8), c_itemRights),
                Rights("AR_GB_FOLDERS", new Point(216, 152), c_folderRights), m_inherit, ok, cancel
            });
            foreach (Control control in Controls.Cast<Control>().Where(c => c.Name.Contains("_")))
            {
                control.Text = Localized(control.Name);
            }
            CancelButton = cancel;
            m_users.SelectedIndexChanged += (sender, e) => ShowRights();
            add.Click += (sender, e) => AddUser();
            remove.Click += (sender, e) => m_users.Items.Remove(m_users.SelectedItem);
            ok.Click += (sender, e) => Apply();
            cancel.Click += (sender, e) => Close();
            m_inherit.CheckedChanged += (sender, e) =>
            {
                if (!m_filling && m_inherit.Checked)
                {
                    Enabled = false;
                    Run(new InheritAcl(m_folder), (operation, args) => Fill(operation, args, "AR_SET_FAILED"));
                }
            };
            IntPtr handle = Handle;
            Enabled = false;
            Run(new FetchAcl(folder), (operation, args) => Fill(operation, args, "AR_FETCH_FAILED"));
            Run(new GetAclContacts(true), Contacts);
        }

        /// <summary>
        /// A group box of check boxes, one a right.
        /// </summary>
        private GroupBox Rights(string key, Point location, string[][] rights)
        {
            var group = new GroupBox { Name = key, Location = location, Size = new Size(196, 30 + 22 * rights.Length) };
            for (int i = 0; i < rights.Length; i++)
            {
                var box = new CheckBox { Name = rights[i][0], Text = Localized(rights[i][0]), Tag = typeof(FolderRights).GetProperty(rights[i][1]), Location = new Point(8, 20 + 22 * i), Width = 180 };
                box.CheckedChanged += (sender, e) =>
                {
                    var user = m_users.SelectedItem as UserPermissions;
                    if (!m_filling && user != null)
                    {
                        ((System.Reflection.PropertyInfo)box.Tag).SetValue(user, box.Checked);
                    }
                };
                m_rights.Add(box);
                group.Controls.Add(box);
            }
            return group;
        }

        /// <summary>
        /// Starts the operation; its completion runs on the form's thread, unless the form is gone.
        /// </summary>
        private void Run(ThreadOperationBase operation, Action<ThreadOperationBase, ThreadOperationCompletedEventArgs> completed)
        {
            operation.OperationCompleted += (sender, e) =>
            {
                if (!IsDisposed)
                {
                    BeginInvoke(new Action(() => completed(operation, e)));
                }
            };
            operation.Start();
        }

        /// <summary>
        /// Shows the rights FetchAcl or InheritAcl read; when they could not be read, tells so.
        /// </summary>
        private void Fill(ThreadOperationBase operation, ThreadOperationCompletedEventArgs e, string failure)
        {
            var args = e as AclFetchEventArgs;
            Enabled = true;
            if (!operation.IsValid || args == null)
            {
                Fail(failure);
                if (failure == "AR_FETCH_FAILED")
                {
                    Close();
                }
                return;
            }
            m_filling = true;
            m_users.Items.Clear();
            m_read.Clear();
            foreach (UserPermissions user in args.Permissions ?? new List<UserPermissions>())
            {
                m_users.Items.Add(user);
                m_read[user.Email] = user.GetRightsString();
            }
            m_inherit.Checked = args.IsInheritted;
            m_inherit.Enabled = !args.IsInheritted;
            m_filling = false;
            m_log.WriteLog(LogLevel.NormalPriority, string.Format("Access rights of {0}: {1}{2}", m_folder.DisplayPath,
                string.Join(", ", m_read.Select(r => r.Key + " " + r.Value)), args.IsInheritted ? " (inherited)" : ""));
            ShowRights();
        }

        private void Contacts(ThreadOperationBase operation, ThreadOperationCompletedEventArgs e)
        {
            var args = e as AclEventArgs;
            if (!operation.IsValid || args == null)
            {
                return;
            }
            foreach (UserPermissions contact in (args.Contacts.Item1 ?? new List<UserPermissions>()).Concat(args.Contacts.Item2))
            {
                if (!m_address.Items.Contains(contact.Email))
                {
                    m_address.Items.Add(contact.Email);
                }
            }
        }

        /// <summary>
        /// The check boxes show the selected user's rights.
        /// </summary>
        private void ShowRights()
        {
            var user = m_users.SelectedItem as UserPermissions;
            m_filling = true;
            foreach (CheckBox box in m_rights)
            {
                box.Enabled = user != null;
                box.Checked = user != null && (bool)((System.Reflection.PropertyInfo)box.Tag).GetValue(user);
            }
            m_filling = false;
        }

        /// <summary>
        /// Adds the address chosen or typed, with no rights yet, and selects it; one already listed
        /// is selected.
        /// </summary>
        private void AddUser()
        {
            string email = m_address.Text.Trim();
            if (email.Length == 0)
            {
                return;
            }
            var user = m_users.Items.Cast<UserPermissions>().FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                user = new UserPermissions(email, string.Empty);
                m_users.Items.Add(user);
            }
            m_users.SelectedItem = user;
        }

        /// <summary>
        /// The users gone are removed, the new and changed ones set; the form closes once the
        /// server took them.
        /// </summary>
        private void Apply()
        {
            var users = m_users.Items.Cast<UserPermissions>().ToList();
            m_folder.PermissionsToRemove.Clear();
            m_folder.PermissionsToSet.Clear();
            foreach (string email in m_read.Keys.Where(email => !users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))))
            {
                m_folder.PermissionsToRemove.Add(new UserPermissions(email, string.Empty));
            }
            foreach (UserPermissions user in users)
            {
                string read;
                if (!m_read.TryGetValue(user.Email, out read) || read != user.GetRightsString())
                {
                    m_folder.PermissionsToSet.Add(user);
                }
            }
            m_log.WriteLog(LogLevel.NormalPriority, string.Format("Setting the access rights of {0}: remove {1}; set {2}", m_folder.DisplayPath,
                string.Join(", ", m_folder.PermissionsToRemove.Select(u => u.Email)), string.Join(", ", m_folder.PermissionsToSet.Select(u => u.Email + " " + u.GetRightsString()))));
            Enabled = false;
            Run(new SetAcl(m_folder), (operation, e) =>
            {
                Enabled = true;
                if (operation.IsValid)
                {
                    Close();
                }
                else
                {
                    Fail("AR_SET_FAILED");
                }
            });
        }

        private void Fail(string key)
        {
            string message = Setup.Core.Tools.SafeStringFormat(Localized(key), m_folder.DisplayPath);
            m_log.WriteLog(LogLevel.Error, message);
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static string Localized(string key)
        {
            return Localizer.Instance.GetText(key);
        }
    }
}

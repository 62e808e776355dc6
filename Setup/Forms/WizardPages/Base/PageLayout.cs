using System.Windows.Forms;

namespace Setup.Forms.WizardPages.Base
{
    /// <summary>
    /// The two-column grid (label, field) the wizard pages are laid out on.
    /// </summary>
    public static class PageLayout
    {
        public static TableLayoutPanel Create(Page page)
        {
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
            page.Controls.Add(table);
            return table;
        }

        /// <summary>
        /// Adds a row: the label (may be null) left, the control right; a control without label
        /// spans both columns when wide is set.
        /// </summary>
        public static T AddRow<T>(TableLayoutPanel table, Label label, T control, bool wide = false) where T : Control
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Dock = DockStyle.Top;
            if (label != null)
            {
                label.AutoSize = true;
                label.Margin = new Padding(3, 6, 3, 3);
                table.Controls.Add(label, 0, row);
                table.Controls.Add(control, 1, row);
            }
            else
            {
                table.Controls.Add(control, wide ? 0 : 1, row);
                if (wide)
                {
                    table.SetColumnSpan(control, 2);
                }
            }
            return control;
        }
    }
}

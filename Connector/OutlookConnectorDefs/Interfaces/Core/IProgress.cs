/*
 * Contract for a single progress reporter that sets a caption, bar style with maximum, current
 * value, message and ProgressStatus, and can be removed and destroyed at once.
 */
using Zaltavex.OutlookConnectorDefs.Enums;
using System;
using System.Windows.Forms;

namespace Zaltavex.OutlookConnectorDefs.Interfaces.Core
{
    public interface IProgress
    {
        void ChangeProgressBar(ProgressBarStyle style, int maxValue);

        void SetCaption(string caption);

        void ReportProgress(string message);

        void UpdateProgressBar(int value);

        void SetStatus(ProgressStatus status);

        void RemoveAndDestroyImmediately();
    }
}

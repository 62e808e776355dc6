/*
 * Moves Outlook tasks between Outlook and XML files. AddItem either updates the task named by the
 * item's EntryID or adds a new task to the folder returned by SetActiveFolder. In both cases
 * AddTask loads item.FileName, resets the task and applies the file's elements. GetItem works the
 * other way: it writes attachments, the HTML body, categories, completion, importance, recurrence,
 * reminder, sensitivity, status, subject and the due and start dates to XML. Dates pass through
 * CalendarConvert in both directions, and the minDate sentinel marks a task date as unset.
 * GetItemChecksum is based on the last modification time, and the flag and display overrides
 * return constants.
 */
using Zaltavex.OutlookConnectorObjects;
using Zaltavex.OutlookConnectorObjects.Objects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml;
using Zaltavex.OutlookConnectorAddIn.Tools;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Zaltavex.OutlookConnectorAddIn
{
    public class TaskItemManagerOOM : GenericItemManagerOOM
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskItemManagerOOM"/> class.
        /// </summary>
        public TaskItemManagerOOM()
        {
        }

        /// <summary>
        /// Add Task to the MS Outlook.
        /// </summary>
        /// <param name="item">Task xml item definition.</param>
        /// <returns>Returns true if task was added.</returns>
        public override bool AddItem(Item item)
        {
            // Failures are logged inside AddItem and reach the caller only as false.
            bool resultcode = false;

            Microsoft.Office.Interop.Outlook.Folder activeMapiFolder;
            // The active folder is resolved before either branch, so even an update of an existing
            // task returns false when no folder is found.
            if ((activeMapiFolder = this.SetActiveFolder(item)) == null)
                return false;

            OutlookItem outlookTask = null;

            // An existing task is updated with update false, so AddTask's catch does not delete it
            // on an exception.
            if (!string.IsNullOrEmpty(item.EntryID))
            {
                try
                {
                    outlookTask = new OutlookItem(item.EntryID);
                    resultcode = AddTask(item.FileName, outlookTask, false);
                    if (resultcode)
                    {
                        UpdateItemFeaturesOOM(item, outlookTask, true);
                    }
                }
                catch (Exception e)
                {
                    GarviTra.Log.Logger.Instance.WriteException("TaskItem Manager - AddItem", e);
                }
                finally
                {
                    if (outlookTask != null && System.Runtime.InteropServices.Marshal.IsComObject(outlookTask))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookTask);
                        outlookTask = null;
                    }
                }
                return resultcode;
            }
            try
            {
                // Items.Add creates the task in the active folder; AddTask saves it before it
                // fills in any fields.
                Outlook.TaskItem mapiItem = (Outlook.TaskItem)activeMapiFolder.Items.Add(Outlook.OlItemType.olTaskItem);
                // The new TaskItem is wrapped so that AddTask works through the same OutlookItem
                // members as on the update path.
                outlookTask = new OutlookItem(mapiItem);
                resultcode = AddTask(item.FileName, outlookTask, true);
                if (resultcode)
                {
                    // The EntryID is copied from mapiItem after AddTask's saves, so
                    // UpdateItemFeaturesOOM receives the id of the stored task.
                    outlookTask.EntryID = mapiItem.EntryID;
                    UpdateItemFeaturesOOM(item, outlookTask, false);
                }
            }
            catch (Exception e)
            {
                GarviTra.Log.Logger.Instance.WriteException("TaskItem Manager - AddItem2", e);
            }
            finally
            {
                // Cleanup runs whether or not AddTask succeeded.
                if (outlookTask != null && System.Runtime.InteropServices.Marshal.IsComObject(outlookTask))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookTask);
                    outlookTask = null;
                }
                if (outlookTask != null)
                {
                    outlookTask.Dispose();
                }
            }

            return resultcode;
        }

        /// <summary>
        /// Get Task from MS Outlook.
        /// </summary>
        /// <param name="entryID">MAPI address of item.</param>
        /// <param name="item">Task xml item definition.</param>
        /// <returns>Returns if task was loaded.</returns>
        public override bool GetItem(string entryID, Item item)
        {
            Outlook.TaskItem mapiItem = null;
            item.EntryID = entryID;
            // An empty EntryID returns false, as does one that GetItemFromID cannot resolve or
            // that is not a TaskItem, because the cast then throws inside the try.
            if (!string.IsNullOrEmpty(entryID))
            {
                try
                {
                    mapiItem = (Outlook.TaskItem)(Sessions.RootObjectsManagerOOM.Instance.Session.GetItemFromID(item.EntryID, Type.Missing));
                }
                catch (Exception e)
                {
                    GarviTra.Log.Logger.Instance.WriteException("TaskItem Manager -GetItem", e);
                    return false;
                }
            }
            else
                return false;

            item.FullyDownloaded = true;
            UpdateItemFeaturesOOM(item, new OutlookItem(mapiItem), !string.IsNullOrEmpty(item.EntryID));

            // Dates are written with a literal T and Z and with millisecond precision.
            string DateFormat = "yyyy-MM-dd\\THH:mm:ss.fff\\Z";
            // Task dates equal to this value are treated as unset and left out of the XML.
            DateTime minDate = new System.DateTime(4501, 1, 1);

            XmlDocument doc = new XmlDocument();
            XmlElement el, new_el;
            el = doc.CreateElement("ApplicationData");
            doc.AppendChild(el);

            new_el = AddXmlTextElement(doc, el, "Alex", "Outlook");
            new_el.SetAttribute("xmlns", "Tasks:");

            //Attachments
            Outlook.Attachments attachments = mapiItem.Attachments;
            // GetAttachments writes the task's attachments under the root, and the collection is
            // released right after.
            GetAttachments(attachments, doc, el, false);
            if (attachments != null && System.Runtime.InteropServices.Marshal.IsComObject(attachments))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(attachments);
                attachments = null;
            }

            // Body
            XmlElement body_el = doc.CreateElement("Body");
            el.AppendChild(body_el);

            // The body is written as a Body element that holds the HTML text as Data, with Type
            // fixed at 2.
            AddXmlTextElement(doc, body_el, "Data", new OutlookItem(mapiItem).GetHTMLBody());
            AddXmlTextElement(doc, body_el, "Type", "2");

            //Categories
            CategoriesExport(doc, el, mapiItem.Categories);

            //Complete
            AddXmlTextElement(doc, el, "Complete", mapiItem.Complete ? "1" : "0");
            // DateCompleted is written only for completed tasks.
            if (mapiItem.Complete)
            {
                AddXmlTextElement(doc, el, "DateCompleted", CalendarConvert.ConvertFromAlternativeCalendar(mapiItem.DateCompleted).ToString(DateFormat));
            }

            //Importance - OlImportance
            AddXmlTextElement(doc, el, "Importance", mapiItem.Importance.ToString());

            //PercentComplete
            AddXmlTextElement(doc, el, "PercentComplete", mapiItem.PercentComplete.ToString());

            //Recurrence
            if (mapiItem.IsRecurring)
            {
                XmlElement recurrence_el = doc.CreateElement("Recurrence");
                el.AppendChild(recurrence_el);

                Outlook.RecurrencePattern pattern = mapiItem.GetRecurrencePattern();

                AddXmlTextElement(doc, recurrence_el, "RecurrenceType", ((int)pattern.RecurrenceType).ToString());
                AddXmlTextElement(doc, recurrence_el, "DayOfMonth", pattern.DayOfMonth.ToString());
                AddXmlTextElement(doc, recurrence_el, "DayOfWeekMask", pattern.DayOfWeekMask.ToString());

                // Yearly patterns are divided by 12 here and multiplied back in AddTask; for
                // example, an Interval of 24 on a yearly pattern is written as 2, and integer
                // division drops any remainder.
                int multiplier = (pattern.RecurrenceType == Outlook.OlRecurrenceType.olRecursYearly || pattern.RecurrenceType == Outlook.OlRecurrenceType.olRecursYearNth) ? 12 : 1;
                AddXmlTextElement(doc, recurrence_el, "Interval", ((int)(pattern.Interval / multiplier)).ToString());

                AddXmlTextElement(doc, recurrence_el, "Instance", pattern.Instance.ToString());
                AddXmlTextElement(doc, recurrence_el, "MonthOfYear", pattern.MonthOfYear.ToString());
                AddXmlTextElement(doc, recurrence_el, "Start", CalendarConvert.ConvertFromAlternativeCalendar(pattern.PatternStartDate).ToString(DateFormat));

                // Occurrences and Until are written only when the pattern has an end, so their
                // absence means the pattern has no end date.
                if (pattern.NoEndDate == false)
                {
                    AddXmlTextElement(doc, recurrence_el, "Occurrences", pattern.Occurrences.ToString());
                    AddXmlTextElement(doc, recurrence_el, "Until", CalendarConvert.ConvertFromAlternativeCalendar(pattern.PatternEndDate).ToString(DateFormat));
                }

                if (pattern != null && System.Runtime.InteropServices.Marshal.IsComObject(pattern))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pattern);
                    pattern = null;
                }
            }

            //ReminderSet
            AddXmlTextElement(doc, el, "ReminderSet", mapiItem.ReminderSet ? "1" : "0");
            // ReminderTime is written only when a reminder is set; it is converted to UTC without
            // passing through CalendarConvert.
            if (mapiItem.ReminderSet)
            {
                AddXmlTextElement(doc, el, "ReminderTime", mapiItem.ReminderTime.ToUniversalTime().ToString(DateFormat));
            }

            //Sensitivity - OlSensitivity
            AddXmlTextElement(doc, el, "Sensitivity", mapiItem.Sensitivity.ToString());

            //Status - OlTaskStatus
            AddXmlTextElement(doc, el, "Status", ((int)mapiItem.Status).ToString());

            //Subject
            AddXmlTextElement(doc, el, "Subject", mapiItem.Subject);

            //UTCDueDate
            if (mapiItem.DueDate != minDate)
            {
                // Due and start dates equal to minDate are skipped; any other date is converted
                // from the alternative calendar and then to UTC.
                AddXmlTextElement(doc, el, "UTCDueDate", CalendarConvert.ConvertFromAlternativeCalendar(mapiItem.DueDate).ToUniversalTime().ToString(DateFormat));
            }

            //UTCStartDate
            if (mapiItem.StartDate != minDate)
            {
                AddXmlTextElement(doc, el, "UTCStartDate", CalendarConvert.ConvertFromAlternativeCalendar(mapiItem.StartDate).ToUniversalTime().ToString(DateFormat));
            }

            // Only the lookup above is guarded, so an exception anywhere while building or saving
            // the XML propagates to the caller.
            doc.Save(item.FileName);

            if (mapiItem != null && System.Runtime.InteropServices.Marshal.IsComObject(mapiItem))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(mapiItem);
                mapiItem = null;
            }

            return true;
        }

        /// <summary>
        ///     Display item properties window
        /// </summary>
        /// <param name="mailItem">XML definition of WA item</param>
        /// <param name="oItem">MS item</param>
        /// <returns>Return true if the display window is to be opened.</returns>
        public override bool DisplayItemFlags(Item mailItem, object oItem)
        {
            return true;
        }

        /// <summary>
        ///     Display item properties window
        /// </summary>
        /// <param name="mailItem">XML definition of WA item</param>
        /// <param name="oItem">MS item</param>
        /// <returns>Return true if the display window is to be opened..</returns>
        public override bool DisplayItem(Item mailItem, object oItem)
        {
            return true;
        }

        /// <summary>
        /// The checksum is the tick count of LastModificationTime, so it changes whenever Outlook
        /// updates that time.
        /// </summary>
        public override string GetItemChecksum(OutlookItem oItem)
        {
            return Convert.ToString(oItem.LastModificationTime.Ticks);
        }

        /// <summary>
        /// Tasks carry no flags here: the flag is always 0, and ChangeItemFlag reports success
        /// without changing anything.
        /// </summary>
        public override long GetItemFlag(OutlookItem oItem)
        {
            return 0;
        }

        public override bool ChangeItemFlag(Item mailItem)
        {
            return true;
        }

        /// <summary>
        /// Loads taskFilename, clears the task, then applies every field from the file. The update
        /// flag is true for a newly created task.
        /// </summary>
        private bool AddTask(string taskFilename, OutlookItem outlookTask, bool update)
        {
            XmlDocument doc = null;
            bool resultcode = false;
            // minDate is written to StartDate and DueDate to clear them; it is the same sentinel
            // that GetItem skips.
            DateTime minDate = new System.DateTime(4501, 1, 1);
            Outlook.RecurrencePattern pattern = null;

            GarviTra.Log.Logger.Instance.WriteLog("AddTask begin:" + taskFilename);
            try
            {

                XmlNode attachments_node = null;
                XmlNode body_node = null;
                XmlNode recurrence_node = null;

                DateTime date_completed = DateTime.Now;
                bool date_completed_set = false;

                // Percent and status default to 0, so a file without those elements resets them.
                // Both are applied after the loop, so their position in the file does not matter.
                Outlook.OlTaskStatus status = 0;
                int percent = 0;

                doc = new XmlDocument();
                // A missing or malformed file throws here, before the task is touched; resultcode
                // is still false, so the catch returns false without deleting anything.
                doc.Load(taskFilename);

                // All pattern properties will be cleared automatically.
                ((Outlook.TaskItem)outlookTask.OOMItem).ClearRecurrencePattern();
                // The recurrence is cleared and saved first, so a task whose file has no
                // Recurrence element ends up non-recurring.
                outlookTask.Save();

                // Task mapiTask has been created, deleting for fault tollerance.
                resultcode = true;

                // Categories and both dates are reset before the file is applied, so values
                // missing from the file do not carry over from the task's previous state.
                outlookTask.Categories = "";

                ((Outlook.TaskItem)outlookTask.OOMItem).StartDate = minDate;
                ((Outlook.TaskItem)outlookTask.OOMItem).DueDate = minDate;
                outlookTask.Save();

                //Removing all attachments.
                while (CountAttachments(outlookTask.Attachments) > 0)
                {
                    // Attachments are removed at index 1 until none remain, because the collection
                    // is 1-based and shifts down after each removal.
                    outlookTask.Attachments.Remove(1);
                }

                // Only direct children of the root are read, and nodes without a child node are
                // skipped. Attachments, AirSyncBase:Body and Tasks:Recurrence are only remembered
                // here and applied after the scalar fields have been saved.
                foreach (XmlNode node in doc.FirstChild.ChildNodes)
                {
                    if (node.FirstChild != null)
                    {
                        switch (node.Name)
                        {
                            case "Attachments":
                                attachments_node = node;
                                break;
                            case "Tasks:Body":
                                outlookTask.Body = node.FirstChild.Value;
                                break;
                            case "AirSyncBase:Body":
                                body_node = node;
                                break;
                            case "Tasks:Categories":
                                outlookTask.Categories = CategoriesImport(node);
                                break;
                            case "Tasks:Complete":
                                ((Outlook.TaskItem)outlookTask.OOMItem).Complete = (node.FirstChild.Value == "1");
                                break;
                            case "Tasks:DateCompleted":
                                // DateTime.Parse and Convert.ToInt32 throw on malformed text,
                                // which sends control to the catch below.
                                DateTime dateCompleted = DateTime.Parse(node.FirstChild.Value);
                                date_completed = CalendarConvert.ConvertToAlternativeCalendar(dateCompleted);
                                date_completed_set = true;
                                break;
                            case "Tasks:Importance":
                                ((Outlook.TaskItem)outlookTask.OOMItem).Importance = (Outlook.OlImportance)Convert.ToInt32(node.FirstChild.Value);
                                break;
                            case "Tasks:PercentComplete":
                                percent = Convert.ToInt32(node.FirstChild.Value);
                                break;
                            case "Tasks:Recurrence":
                                recurrence_node = node;
                                break;
                            case "Tasks:ReminderSet":
                                ((Outlook.TaskItem)outlookTask.OOMItem).ReminderSet = (node.FirstChild.Value == "1");
                                break;
                            case "Tasks:ReminderTime":
                                DateTime reminderDate = DateTime.Parse(node.FirstChild.Value);
                                ((Outlook.TaskItem)outlookTask.OOMItem).ReminderTime = CalendarConvert.ConvertToAlternativeCalendar(reminderDate);
                                break;
                            case "Tasks:Senstivity":
                                ((Outlook.TaskItem)outlookTask.OOMItem).Sensitivity = (Outlook.OlSensitivity)Convert.ToInt32(node.FirstChild.Value);
                                break;
                            case "Status":
                                status = (Outlook.OlTaskStatus)Convert.ToInt32(node.FirstChild.Value);
                                break;
                            case "Tasks:Subject":
                                outlookTask.Subject = node.FirstChild.Value;
                                break;
                            case "Tasks:UTCDueDate":
                                DateTime due = DateTime.Parse(node.FirstChild.Value);
                                ((Outlook.TaskItem)outlookTask.OOMItem).DueDate = CalendarConvert.ConvertToAlternativeCalendar(due);
                                break;
                            case "Tasks:UTCStartDate":
                                DateTime startDate = DateTime.Parse(node.FirstChild.Value);
                                ((Outlook.TaskItem)outlookTask.OOMItem).StartDate = CalendarConvert.ConvertToAlternativeCalendar(startDate);
                                break;
                        }
                    }
                }

                ((Outlook.TaskItem)outlookTask.OOMItem).PercentComplete = percent;
                ((Outlook.TaskItem)outlookTask.OOMItem).Status = status;
                // DateCompleted is set only when the file supplied it, after PercentComplete and
                // Status and before the save.
                if (date_completed_set)
                {
                    ((Outlook.TaskItem)outlookTask.OOMItem).DateCompleted = date_completed;
                }
                outlookTask.Save();


                //Writing recurrence pattern.
                if (recurrence_node != null)
                {
                    // The pattern is fetched only when the file has a Recurrence element, and it
                    // is released in finally.
                    pattern = ((Outlook.TaskItem)outlookTask.OOMItem).GetRecurrencePattern();
                    foreach (XmlNode node in recurrence_node.ChildNodes)
                    {
                        if (node.FirstChild != null)
                        {
                            switch (node.Name)
                            {
                                case "RecurrenceType":
                                    pattern.RecurrenceType = (Outlook.OlRecurrenceType)Convert.ToInt32(node.FirstChild.Value);
                                    break;
                                case "DayOfMonth":
                                    pattern.DayOfMonth = Convert.ToInt32(node.FirstChild.Value);
                                    break;
                                case "DayOfWeekMask":
                                    pattern.DayOfWeekMask = (Outlook.OlDaysOfWeek)Convert.ToInt32(node.FirstChild.Value);
                                    break;
                                case "Interval":
                                    // The multiplier uses the pattern's type at this point, so
                                    // RecurrenceType must come before Interval in the file, which
                                    // is the order GetItem writes them in; for example, Interval 2
                                    // on a yearly type is stored as 24.
                                    int multiplier = (pattern.RecurrenceType == Outlook.OlRecurrenceType.olRecursYearly || pattern.RecurrenceType == Outlook.OlRecurrenceType.olRecursYearNth) ? 12 : 1;
                                    pattern.Interval = Convert.ToInt32(node.FirstChild.Value) * multiplier;
                                    break;
                                case "Instance":
                                    pattern.Instance = Convert.ToInt32(node.FirstChild.Value);
                                    break;
                                case "MonthOfYear":
                                    pattern.MonthOfYear = Convert.ToInt32(node.FirstChild.Value);
                                    break;
                                case "Occurrences":
                                    pattern.Occurrences = Convert.ToInt32(node.FirstChild.Value);
                                    break;
                                case "Start":
                                    DateTime start = DateTime.Parse(node.FirstChild.Value);
                                    // Start and Until are converted from the alternative calendar
                                    // and then to local time.
                                    pattern.PatternStartDate = CalendarConvert.ConvertToAlternativeCalendar(start).ToLocalTime();
                                    break;
                                case "Until":
                                    DateTime end = DateTime.Parse(node.FirstChild.Value);
                                    // Until years of 4500 or later are clamped to year 4500, month
                                    // 1, day 1; for example, an end in year 4501 becomes the first
                                    // day of 4500.
                                    if(end.Year >= 4500)
                                        end = new DateTime(4500, 1, 1);
                                    pattern.PatternEndDate = CalendarConvert.ConvertToAlternativeCalendar(end).ToLocalTime();
                                    break;
                            }
                        }
                    }
                    outlookTask.Save();
                }

                if (body_node != null) {
                    // If AddBody or AddAttachments fails, the task is deleted whether it was new
                    // or existing, and the method returns false.
                    if (!AddBody(body_node, outlookTask))
                    {
                        // deleting Task for fault tollerance.
                        outlookTask.Delete();
                        GarviTra.Log.Logger.Instance.WriteLog("AddTask end");
                        return false;
                    }
                    outlookTask.Save();
                }

                if (attachments_node != null)
                {
                    // add all attachments from file
                    if (!AddAttachments(attachments_node, outlookTask))
                    {
                        // deleting Task for fault tollerance.
                        outlookTask.Delete();
                        GarviTra.Log.Logger.Instance.WriteLog("AddTask end");
                        return false;
                    }
                    outlookTask.Save();
                }
            }
            catch (Exception e)
            {
                // deleting Task for fault tollerance.
                if (resultcode && update)
                    outlookTask.Delete();

                // The catch deletes the task only when it is new and has passed the first save; an
                // existing task keeps the fields already saved. The loaded XML is then captured
                // for the log, and any error while serialising it is swallowed so the original
                // exception is still logged.
                string xml = string.Empty;
                try
                {
                    if (doc != null)
                        xml = doc.CreateNavigator().OuterXml;
                }
                catch (Exception)
                {
                }

                // The log line joins the message, the stack trace and the file's XML without
                // separators, and then the method returns false.
                GarviTra.Log.Logger.Instance.WriteLog(" TaskItemManager Exception:" + e.Message+e.StackTrace + xml);
                return false;
            }
            finally
            {
                // The recurrence pattern is released on every exit path, including the early
                // returns after a failed AddBody or AddAttachments.
                if (pattern != null && System.Runtime.InteropServices.Marshal.IsComObject(pattern))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(pattern);
                    pattern = null;
                }
            }
            // Reached only when every step succeeded.
            GarviTra.Log.Logger.Instance.WriteLog("AddTask end");
            return true;
        }
        /// <summary>
        /// Conditional("DEBUG") removes calls to DebugLog from builds that do not define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        private void DebugLog(string msg)
        {
            GarviTra.Log.Logger.Instance.WriteLog(msg);
        } // DebugLog

    }
}

/*
 * Moves calendar appointments between the Outlook object model and an XML event file. GetItem
 * reads an appointment by entry ID and writes its fields as children of an ApplicationData root,
 * which it saves to the item's file. The fields cover times, time zone, attendees, body,
 * recurrence pattern and per-occurrence exceptions. AddItem goes the other way: it parses the
 * item's file into an EventInfo and hands it to DisplayItemAttendees through SpecialData, removing
 * the half-created entry if that fails. AddAppointmentOOM and AddExceptionsOOM copy an EventInfo's
 * fields onto an AppointmentItem and its occurrences. Times pass through CalendarConvert in both
 * directions, and appointments, patterns and exception objects are released with
 * Marshal.ReleaseComObject after use.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;

using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Other;
using Zaltavex.OutlookConnectorObjects.Objects;

using Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorAddIn.Tools;
using Zaltavex.OutlookConnectorAddIn.Sessions;

using Exception = System.Exception;

namespace Zaltavex.OutlookConnectorAddIn
{
	public partial class AppointmentItemManagerOOM : GenericItemManagerOOM
	{
		public AppointmentItemManagerOOM()
		{
		}

		/// <summary>
		/// Returns true only when the file parses and DisplayItemAttendees succeeds. oItem is
		/// filled by that call through ref and is released at the end whatever the outcome. Any
		/// failure, including a thrown exception, leaves result false and falls through to the
		/// cleanup block below. That block deletes whatever entry the item's EntryID now points to,
		/// so a half-added appointment does not remain.
		/// </summary>
		public override bool AddItem(Item item)
		{
			bool result = false;
			AppointmentItem oItem = null;
			EventInfo eventInfo = null;
			// Restarted before each add; the same session object is used for the cleanup lookup
			// further down.
			ZaltaVex.Session.RestartSession();
			try
			{
				Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Adding item, folder {0}", item.ParentFolder.FullPath));

				//sync event manager
				eventInfo = new EventInfo();
				// Parse reads the XML at item.FileName; on failure result stays false and the
				// removal below runs.
				if (!eventInfo.Parse(item.FileName))
				{
					Logger.Instance.WriteLog("[Add Event] Parsing failed");
				}
				else
				{
					// Undisclosed events get permission value 1 and a localized placeholder
					// subject, which replaces the parsed one before the EventInfo is passed on.
					if (eventInfo.Undisclosed)
					{
						Logger.Instance.WriteLog("[Add Event] Item is undisclosed");
						item.Permissions = 1;
						eventInfo.Subject = Setup.Core.Localizer.Instance.GetText("EVENT_UNDISCLOSED", false);
					}
					// The parsed EventInfo reaches DisplayItemAttendees through SpecialData rather
					// than as an argument.
					item.SpecialData = eventInfo;
					result = DisplayItemAttendees(item, ref oItem);
					// On success, the item's stored features are refreshed from the created
					// Outlook item. Its EntryID is then registered with SynchronizedCleanup with
					// no payload.
					if (result)
					{
						//manually set dates from updated item
						UpdateItemFeaturesOOM(item, new OutlookItem(oItem), true);

						// Add Clean Flag
						SynchronizedCleanup.Instance.Add(item.EntryID, null);
					}
					else
					{
						Logger.Instance.WriteLog(LogLevel.DebugPriority, "mloader.DisplayItemAttendeesInOutlook failed");
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException(String.Format("Exception in EventItemManager"), e);
			}

			try
			{
				// Parse failure, add failure and a caught exception all leave result false, so all
				// three reach this removal step.
				if (result == false)
				{
					// cleanup
					try
					{
						// The lookup may return null or something other than an appointment; then
						// nothing is removed. A non-null result is still released if it is a COM
						// object.
						ZaltaVex.AppointmentClass apptItem = ZaltaVex.Session.GetItemByEntryID(item.EntryID) as ZaltaVex.AppointmentClass;
						if (apptItem != null)
						{
							apptItem.Remove();
						}
						if (apptItem != null && Marshal.IsComObject(apptItem))
						{
							Marshal.ReleaseComObject(apptItem);
							apptItem = null;
						}

						// The source XML is logged in full at extended level so the rejected input
						// can be inspected.
						string contentXML = Zaltavex.GarviTra.Other.QuickFile.LoadFileToUTF8String(item.FileName);
						Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format("Add Appointment failed, Xml: {0}", contentXML));
					}
					catch (Exception e)
					{
						Logger.Instance.WriteException(String.Format("Exception in EventItemManager"), e);
					}
				}

				// Cleanup runs on both outcomes, after any removal attempt.
				if (eventInfo != null)
				{
					eventInfo.Cleanup();
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.WriteException(String.Format("Exception in EventItemManager"), ex);
			}

			// Released outside both try blocks so this happens even when the cleanup itself threw.
			if (oItem != null && Marshal.IsComObject(oItem))
			{
				Marshal.ReleaseComObject(oItem);
				oItem = null;
			}
			return result;
		}

		/// <summary>
		/// Builds the exchange XML for one appointment and saves it to item.FileName. It returns
		/// false when the entry ID is empty, when the lookup throws, when the appointment is the
		/// internal marker event, or when any unguarded read throws while building. Attachments,
		/// each recipient's type, organizer email, recurrence and sequence have their own catch
		/// blocks. A failure in one of them only drops or truncates that part, and the file is
		/// still written.
		/// </summary>
		public override bool GetItem(string entryID, Item item)
		{
			AppointmentItem appointment = null;

			if (!string.IsNullOrEmpty(entryID))
			{
				// Set before the lookup, so the flag passed to UpdateItemFeaturesOOM further down
				// is true on this path.
				item.EntryID = entryID;
						
				try
				{
					appointment = (AppointmentItem) RootObjectsManagerOOM.Instance.ItemManager.GetItemFromID(item.EntryID);
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("AppointmentError: Forbidden the appointment addition ({0}). {1}",appointment?.Subject,e.Message));
					return false;
				}
			}
			else
			{
				Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("AppointmentError: Cannot find appointment in Outlook"));
				return false;
			}

			#region InternalCheck
			//ignore special internal OSYNC_INTERNAL_SRV_EVENT
			if (appointment.Subject?.Trim() == "OSYNC_INTERNAL_SRV_EVENT")
			{
				// An appointment whose trimmed subject equals the marker string is recorded as a
				// permanent ignored entry under its parent folder's EntryID and is not exported. A
				// null subject does not match. This early return happens before the try, so the
				// finally release does not cover it.
				RootObjectsManagerOOM.Instance.Database.AddIgnoredEntry(((Microsoft.Office.Interop.Outlook.Folder)appointment.Parent).EntryID, appointment.EntryID, ItemFailReason.Permanent);
				return false;
			}
			#endregion

			// Timed values are written as UTC with a literal T and trailing Z. All-day values use
			// the same pattern without the Z and keep the appointment's own clock time.
			string[] formatsUTC = { "yyyyMMdd\\THHmmss\\Z" };
			string[] formatsTimeZone = { "yyyyMMdd\\THHmmss" };

			XmlDocument xml = new XmlDocument();

			// The first child carries the fixed text Outlook and an xmlns attribute. Every other
			// field follows as a sibling of it, in the order written below.
			XmlElement rootNode = xml.CreateElement("ApplicationData");
			xml.AppendChild(rootNode);

			XmlElement evNode = AddXmlTextElement(xml, rootNode, "Robin", "Outlook");
			evNode.SetAttribute("xmlns", "Cal:");
			try
			{
				// Fully downloaded
				// Added fully downloaded check here to avoid update flags for uncommited items
				item.FullyDownloaded = true;
				UpdateItemFeaturesOOM(item, new OutlookItem(appointment), !string.IsNullOrEmpty(item.EntryID));

				AddXmlTextElement(xml, rootNode, "AllDayEvent", appointment.AllDayEvent ? "1" : "0");

				// All-day events export Start and End as local clock time so day boundaries stay
				// as entered; timed events use StartUTC and EndUTC. Both pass through
				// CalendarConvert first.
				if (appointment.AllDayEvent)
				{
					AddXmlTextElement(xml, rootNode, "Start", CalendarConvert.ConvertFromAlternativeCalendar(appointment.Start).ToString(formatsTimeZone[0]));
					AddXmlTextElement(xml, rootNode, "End", CalendarConvert.ConvertFromAlternativeCalendar(appointment.End).ToString(formatsTimeZone[0]));
				}
				else
				{
					AddXmlTextElement(xml, rootNode, "Start",
						CalendarConvert.ConvertFromAlternativeCalendar(
							appointment.StartUTC
							).ToString(formatsUTC[0]));

					AddXmlTextElement(xml, rootNode, "End",
						CalendarConvert.ConvertFromAlternativeCalendar(
							appointment.EndUTC
							).ToString(formatsUTC[0]));
				}

				// The start time zone wins, and the end zone is used only when there is no start
				// zone. With neither, no TimeZone or TimeZoneID element is written. The
				// GetEASTimezone value is built from the zone together with the start (or end)
				// expressed in that zone.
				if (appointment.StartTimeZone != null)
				{
					AddXmlTextElement(xml, rootNode, "TimeZone", TimezonesManagerOOM.Instance.GetEASTimezone(appointment.StartTimeZone, appointment.StartInStartTimeZone));
					AddXmlTextElement(xml, rootNode, "TimeZoneID", appointment.StartTimeZone.ID);
				}
				else if (appointment.EndTimeZone != null)
				{
					AddXmlTextElement(xml, rootNode, "TimeZone", TimezonesManagerOOM.Instance.GetEASTimezone(appointment.EndTimeZone, appointment.EndInEndTimeZone));
					AddXmlTextElement(xml, rootNode, "TimeZoneID", appointment.EndTimeZone.ID);
				}

				try
				{					
					// A failure while reading attachments is logged with the subject and EntryID,
					// and the export carries on.
					GetAttachments(appointment.Attachments, xml, rootNode,false);
				}
				catch
				{
					Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("AppointmentError: Cannot read attachment for appointment {0} ({1})", appointment.Subject, appointment.EntryID));
				}

				// The Attendees container is created lazily on the first recipient not skipped. A
				// meeting whose only recipient is the organizer therefore gets no Attendees
				// element at all.
				if (appointment.Recipients.Count > 0)
				{
					XmlElement newElementPseudoParent = null;
					foreach (Recipient oRecipient in appointment.Recipients)
					{
						try
						{
							//RECIPIENT_ORGANIZER 3
							int typeMapi = (int)oRecipient.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x5FFD0003");
							// A recipient whose type property reads 3 is skipped. If the property
							// read throws, the error is logged and the recipient is exported like
							// any other.
							if (typeMapi == 3)
							{
								continue;	//if organizer continue
							}
						}
						catch (Exception ex)
						{
							Logger.Instance.WriteException("Organizer Flag", ex);
						}

						if(newElementPseudoParent == null)
						{
							newElementPseudoParent = xml.CreateElement("Attendees");
							rootNode.AppendChild(newElementPseudoParent);
						}

						XmlElement newElement = xml.CreateElement("Attendee");
						newElementPseudoParent.AppendChild(newElement);

						// AttendeeType is the Recipient.Type value as text, and Status is the
						// numeric MeetingResponseStatus.
						AddXmlTextElement(xml, newElement, "AttendeeType", oRecipient.Type.ToString());
						AddXmlTextElement(xml, newElement, "Email", oRecipient.Address);
						AddXmlTextElement(xml, newElement, "Name", oRecipient.Name);
						AddXmlTextElement(xml, newElement, "Status", ((int)oRecipient.MeetingResponseStatus).ToString());
					}
				}

				XmlElement bodyElement = xml.CreateElement("Body");
				rootNode.AppendChild(bodyElement);

				// The body is exported as HTML through OutlookItem.GetHTMLBody, with Type fixed to
				// 2 beside it.
				AddXmlTextElement(xml, bodyElement, "Data", new OutlookItem(appointment).GetHTMLBody());
				AddXmlTextElement(xml, bodyElement, "Type", "2");

				AddXmlTextElement(xml, rootNode, "BusyStatus", ((int)appointment.BusyStatus).ToString());
				CategoriesExport(xml, rootNode, appointment.Categories);

				// DTStamp is the last modification time in UTC, so a save in Outlook moves it just
				// as it changes GetItemChecksum.
				AddXmlTextElement(xml, rootNode, "DTStamp", CalendarConvert.ConvertFromAlternativeCalendar(appointment.LastModificationTime).ToUniversalTime().ToString(formatsUTC[0]));
				
				AddXmlTextElement(xml, rootNode, "Location", appointment.Location);
				AddXmlTextElement(xml, rootNode, "MeetingStatus", ((int)appointment.MeetingStatus).ToString());

				#region Organizer email
				try
				{
					// If reading this property throws, OrganizerEmail is left out and
					// OrganizerName is still written.
					AddXmlTextElement(xml, rootNode, "OrganizerEmail", ((object)appointment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0C1F001F")).ToString());
				}
				catch (Exception e)
				{
					Logger.Instance.WriteException("Organizer email", e);
				}
				#endregion
				AddXmlTextElement(xml, rootNode, "OrganizerName", appointment.Organizer);

				try
				{
					// Recurrence errors are caught as a whole. An exception part way leaves a
					// partly filled Recurrence element in the document; the error is logged and
					// export continues with reminders and the rest.
					if(appointment.IsRecurring)
					{
						RecurrencePattern rptPattern = appointment.GetRecurrencePattern();
						XmlElement newElementPseudoParent = xml.CreateElement("Recurrence");
						rootNode.AppendChild(newElementPseudoParent);

						#region PATTERN
						AddXmlTextElement(xml, newElementPseudoParent, "RecurrenceType", ((int)rptPattern.RecurrenceType).ToString());
						AddXmlTextElement(xml, newElementPseudoParent, "DayOfMonth", rptPattern.DayOfMonth.ToString());
						AddXmlTextElement(xml, newElementPseudoParent, "DayOfWeekMask", ((int)rptPattern.DayOfWeekMask).ToString());
						// Types below 5 keep Outlook's interval, while the yearly types 5 and 6
						// divide it by 12. For example, an Outlook Interval of 24 is written as 2,
						// and AddAppointmentOOM multiplies by 12 on the way back.
						AddXmlTextElement(xml, newElementPseudoParent, "Interval", (((int)rptPattern.RecurrenceType < 5) ? rptPattern.Interval : rptPattern.Interval/12).ToString());
						AddXmlTextElement(xml, newElementPseudoParent, "Instance", rptPattern.Instance.ToString());
						AddXmlTextElement(xml, newElementPseudoParent, "MonthOfYear", rptPattern.MonthOfYear.ToString());
						// With no end date neither a count nor Until is sent; otherwise Until is the
						// end date plus the series start time of day, converted to UTC.
						if (rptPattern.NoEndDate)
						{
							// open-ended series: no count and no end date
						}
						else
						{
							// end date
							AddXmlTextElement(xml, newElementPseudoParent, "Until",
								CalendarConvert.ConvertFromAlternativeCalendar(rptPattern.PatternEndDate).
									Add(appointment.Start.TimeOfDay).ToUniversalTime().ToString(formatsUTC[0])
								);
						}
						#endregion

						#region EXCEPTIONS
						// Exceptions is a 1-based COM collection, hence the loop from 1 to Count
						// inclusive. Its element is appended to the root, next to Recurrence
						// rather than inside it.
						Exceptions excepts = rptPattern.Exceptions;
						if(excepts.Count > 0)
						{
							XmlElement recExceptionsNodeParent = xml.CreateElement("Exceptions");
							rootNode.AppendChild(recExceptionsNodeParent);

							for(int iExceptNum = 1; iExceptNum <= excepts.Count; iExceptNum++)
							{
								Microsoft.Office.Interop.Outlook.Exception xexcept = excepts[iExceptNum];
								if(xexcept != null)
								{
									XmlElement recExceptionNode = xml.CreateElement("Exception");
									recExceptionsNodeParent.AppendChild(recExceptionNode);

									// The original occurrence date in UTC; AddExceptionsOOM later
									// uses this same value to find the occurrence again.
									AddXmlTextElement(xml, recExceptionNode, "ExceptionStartTime", CalendarConvert.ConvertFromAlternativeCalendar(xexcept.OriginalDate).ToUniversalTime().ToString(formatsUTC[0]));

									// A deleted occurrence carries only its original time and
									// IsDeleted. The modified fields below are written only for
									// kept occurrences that expose an AppointmentItem.
									AddXmlTextElement(xml, recExceptionNode, "IsDeleted", (xexcept.Deleted ? "1" : "0"));
									if(!xexcept.Deleted)
									{
										AppointmentItem modifiedAppt = xexcept.AppointmentItem;
										if(modifiedAppt != null)
										{
											AddXmlTextElement(xml, recExceptionNode, "AllDayEvent", (modifiedAppt.AllDayEvent ? "1" : "0"));

											// Same all-day versus UTC split as the series itself.
											if(modifiedAppt.AllDayEvent)
											{
												AddXmlTextElement(xml, recExceptionNode, "Start", CalendarConvert.ConvertFromAlternativeCalendar(modifiedAppt.Start).ToString(formatsTimeZone[0]));
												AddXmlTextElement(xml, recExceptionNode, "End", CalendarConvert.ConvertFromAlternativeCalendar(modifiedAppt.End).ToString(formatsTimeZone[0]));
											}
											else
											{
												AddXmlTextElement(xml, recExceptionNode, "Start",
													CalendarConvert.ConvertFromAlternativeCalendar(modifiedAppt.StartUTC
														).ToString(formatsUTC[0])
														);
												AddXmlTextElement(xml, recExceptionNode, "End",
													CalendarConvert.ConvertFromAlternativeCalendar(modifiedAppt.EndUTC
														).ToString(formatsUTC[0])
														);
											}

											XmlElement reExceptionBodyElement = xml.CreateElement("Body");
											recExceptionNode.AppendChild(reExceptionBodyElement);

											AddXmlTextElement(xml, reExceptionBodyElement, "Data", new OutlookItem(modifiedAppt).GetHTMLBody());
											AddXmlTextElement(xml, reExceptionBodyElement, "Type", "2");

											AddXmlTextElement(xml, recExceptionNode, "BusyStatus", ((int)modifiedAppt.BusyStatus).ToString());
											CategoriesExport(xml, recExceptionNode, modifiedAppt.Categories);

											AddXmlTextElement(xml, recExceptionNode, "Location", modifiedAppt.Location);

											// Reminder is written only when set on that
											// occurrence; no ReminderDueBy is produced for
											// exceptions.
											if(modifiedAppt.ReminderSet)
											{
												AddXmlTextElement(xml, recExceptionNode, "Reminder", modifiedAppt.ReminderMinutesBeforeStart.ToString());
											}
											AddXmlTextElement(xml, recExceptionNode, "Sensitivity", ((int)modifiedAppt.Sensitivity).ToString());
											AddXmlTextElement(xml, recExceptionNode, "Subject", modifiedAppt.Subject);

											// Each occurrence item and exception object is
											// released inside the loop, so references do not pile
											// up over long series.
											if (Marshal.IsComObject(modifiedAppt))
											{
												Marshal.ReleaseComObject(modifiedAppt);
												modifiedAppt = null;
											}
										}
									}

									if (Marshal.IsComObject(xexcept))
									{
										Marshal.ReleaseComObject(xexcept);
										xexcept = null;
									}
								}
							}
						}

						// The collection and the pattern are released only after every exception
						// has been read, since each excepts[i] access goes through them.
						if (excepts != null && Marshal.IsComObject(excepts))
						{
							Marshal.ReleaseComObject(excepts);
							excepts = null;
						}
						#endregion

						if (rptPattern != null && Marshal.IsComObject(rptPattern))
						{
							Marshal.ReleaseComObject(rptPattern);
							rptPattern = null;
						}
					}
				}
				catch
				{
					Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("AppointmentError: Cannot set requrence properties for appointment {0} ({1})",appointment.Subject,appointment.EntryID));
				}

				// ReminderDueBy is the start minus the reminder lead, then converted to UTC. For
				// example, a 10:00 local start with 15 minutes gives 09:45 local before
				// conversion. It is omitted for public and public read-only folders.
				if(appointment.ReminderSet)
				{
					AddXmlTextElement(xml, rootNode, "Reminder", appointment.ReminderMinutesBeforeStart.ToString());
					if (item.ParentFolder.ShareType != ShareType.Public && item.ParentFolder.ShareType != ShareType.PublicReadOnly)
					{
						AddXmlTextElement(xml, rootNode, "ReminderDueBy", CalendarConvert.ConvertFromAlternativeCalendar(appointment.Start.AddMinutes(-appointment.ReminderMinutesBeforeStart)).ToUniversalTime().ToString(formatsUTC[0]));
					}
				}

				try
				{
					// Read from a named MAPI property; if the read throws, Sequence is omitted and
					// export continues.
					AddXmlTextElement(xml, rootNode, "Sequence", appointment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82010003").ToString());
				}
				catch(Exception e)
				{
					Zaltavex.GarviTra.Log.Logger.Instance.WriteException("Sequence", e);
				}

				AddXmlTextElement(xml, rootNode, "Sensitivity", ((int)appointment.Sensitivity).ToString());
				AddXmlTextElement(xml, rootNode, "Subject", appointment.Subject);

				// The UID is derived from GlobalAppointmentID and also stored on the item as
				// VersitUid. The document is saved only after this, so an exception anywhere
				// earlier in the try means nothing is saved.
				string sGuid = GlobalIdParser.GetId(appointment.GlobalAppointmentID);
				AddXmlTextElement(xml, rootNode, "UID", sGuid);
				item.VersitUid = sGuid;
				xml.Save(item.FileName);
			}
			catch (Exception e)
			{
				// Message trimming is switched off just for this entry so the whole partly built
				// XML is logged, then switched back on.
				Logger.Instance.TrimMessage = false;
				Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("AppointmentError: ({0}). Existing XML: {1}",
					e.Message,
					xml == null ? "" : xml.InnerXml
					));
				Logger.Instance.TrimMessage = true;
				return false;
			}
			finally
			{
				// Covers both the successful save and the error return. The returns before the try
				// happen before the appointment is assigned or, for the marker event, are not
				// covered.
				if (appointment != null && Marshal.IsComObject(appointment))
				{
					Marshal.ReleaseComObject(appointment);
					appointment = null;
				}
			}
			return true;
		}

		/// <summary>
		/// These overrides do nothing for appointments and report success; GetItemFlag reports 0.
		/// </summary>
		public override bool DisplayItemAttendees(Item mailItem)
		{
			return true;
		}

		public override bool DisplayItemFlags(Item mailItem, object oItem)
		{
			return true;
		}

		public override bool DisplayItem(Item mailItem, object oItem)
		{
			return true;
		}

		/// <summary>
		/// The checksum is the last-modification tick count as a decimal string, so any save that
		/// advances LastModificationTime counts as a change.
		/// </summary>
		public override string GetItemChecksum(OutlookItem oItem)
		{
			return Convert.ToString(oItem.LastModificationTime.Ticks);
		}

		public override long GetItemFlag(OutlookItem oItem)
		{
			return 0;
		}

		public override bool ChangeItemFlag(Item mailItem)
		{
			return true;
		}

		/// <summary>
		/// Writes an EventInfo onto an existing AppointmentItem and saves it. Recurrence,
		/// categories and reminder are reset first, so those fields end up cleared when the
		/// EventInfo lacks them. Other fields are overwritten only when the EventInfo has a value.
		/// Returns false on an attachment failure, an exception-apply failure or any thrown
		/// exception. In those cases the final Save is not reached.
		/// </summary>
		private bool AddAppointmentOOM(Item item, EventInfo eventInfo, AppointmentItem appointment)
		{
			Logger.Instance.WriteLog(LogLevel.NormalPriority, "OOM AddAppointment started");
			// Stays true unless a yearly pattern starts or ends on February 29; it gates the day
			// and month fields of the pattern below.
			bool noTimeTransfer = true; // temporarily fails on no dataTransfer with leap year date

			try
			{
				appointment.ClearRecurrencePattern();

				appointment.Categories = string.Empty;
				appointment.ReminderSet = false;
				appointment.ReminderMinutesBeforeStart = 0;

				if (eventInfo.AllDayEvent.HasValue)
				{
					appointment.AllDayEvent = eventInfo.AllDayEvent.Value;
				}
				if (eventInfo.Body != null)
				{
					// The body is not set on the appointment here; it is handed back through
					// item.SpecialData, replacing the EventInfo stored there.
					item.SpecialData = eventInfo.Body;
				}
				if (eventInfo.Categories != null)
				{
					appointment.Categories = eventInfo.Categories;
				}
				if (eventInfo.TimeZone != null)
				{
					// Both zones get the same Outlook zone built from the TimeZone data and its
					// ID, so start and end share one zone.
					appointment.StartTimeZone = TimezonesManagerOOM.Instance.GetOutlookTimezone(eventInfo.TimeZone, eventInfo.TimeZoneID);
					appointment.EndTimeZone = appointment.StartTimeZone;
				}

				// All-day times are applied as given, and timed ones are converted to local time.
				// This mirrors the export, where all-day values are local and timed ones UTC.
				if (appointment.AllDayEvent)
				{
					if (eventInfo.Start.HasValue)
					{
						appointment.Start = CalendarConvert.ConvertToAlternativeCalendar(eventInfo.Start.Value);
					}
					if (eventInfo.End.HasValue)
					{
						appointment.End = CalendarConvert.ConvertToAlternativeCalendar(eventInfo.End.Value);
					}
				}
				else
				{
					if (eventInfo.Start.HasValue)
					{
						appointment.Start = CalendarConvert.ConvertToAlternativeCalendar(eventInfo.Start.Value).ToLocalTime();
					}
					if (eventInfo.End.HasValue)
					{
						appointment.End = CalendarConvert.ConvertToAlternativeCalendar(eventInfo.End.Value).ToLocalTime();
					}
				}
				if (eventInfo.Location != null)
				{
					appointment.Location = eventInfo.Location;
				}
				if (eventInfo.Sensitivity.HasValue)
				{
					appointment.Sensitivity = (OlSensitivity) eventInfo.Sensitivity.Value;
				}
				if (eventInfo.Subject != null)
				{
					appointment.Subject = eventInfo.Subject;
				}

				Logger.Instance.WriteLog(LogLevel.NormalPriority, string.Format("Event subject: {0}, {1}, {2}", eventInfo.Subject, item.Uid, item.ParentFolder.FullPath));

				if (eventInfo.Recurrence != null && eventInfo.Recurrence.RecurrenceType.HasValue)
				{
					RecurrencePattern recurrPattern = appointment.GetRecurrencePattern();

					recurrPattern.RecurrenceType = (OlRecurrenceType)eventInfo.Recurrence.RecurrenceType.Value;
					if (eventInfo.Recurrence.Interval.HasValue)
					{
						// For yearly types (5 and above) the incoming interval is multiplied by
						// 12, so 2 becomes 24. This is the inverse of the division in GetItem.
						recurrPattern.Interval = eventInfo.Recurrence.RecurrenceType.Value < 5 ? eventInfo.Recurrence.Interval.Value : eventInfo.Recurrence.Interval.Value * 12;
					}

					// For yearly patterns, a start or end on February 29 sets noTimeTransfer to
					// false. Then DayOfMonth, MonthOfYear and DayOfWeekMask from the file are not
					// applied, and the pattern keeps the values it already holds. A read error
					// here only logs and leaves the flag true.
					if (eventInfo.Recurrence.RecurrenceType.Value == (int)OlRecurrenceType.olRecursYearly || eventInfo.Recurrence.RecurrenceType.Value == (int)OlRecurrenceType.olRecursYearNth)
					{
						try
						{
							DateTime appStart = appointment.Start;
							DateTime appEnd = appointment.End;

							noTimeTransfer = !((appStart.Day == 29 && appStart.Month == 2) || (appEnd.Day == 29 && appEnd.Month == 2));
						}
						catch (Exception e)
						{
							Logger.Instance.WriteLog(LogLevel.NormalPriority, string.Format("Incorrect Start/End: {0}", e.Message));
						}
					}

					if (noTimeTransfer)
					{
						if (eventInfo.Recurrence.DayOfMonth.HasValue)
						{
							recurrPattern.DayOfMonth = eventInfo.Recurrence.DayOfMonth.Value;
						}
						if (eventInfo.Recurrence.MonthOfYear.HasValue)
						{
							recurrPattern.MonthOfYear = eventInfo.Recurrence.MonthOfYear.Value;
						}
						// DayOfWeekMask is skipped for type 0, the daily type.
						if (eventInfo.Recurrence.RecurrenceType != 0 && eventInfo.Recurrence.DayOfWeekMask.HasValue)
						{
							recurrPattern.DayOfWeekMask = (OlDaysOfWeek)eventInfo.Recurrence.DayOfWeekMask.Value;
						}
					}
					if (eventInfo.Recurrence.Instance.HasValue)
					{
						recurrPattern.Instance = eventInfo.Recurrence.Instance.Value;
					}
					if (eventInfo.Recurrence.Occurrences.HasValue)
					{
						recurrPattern.Occurrences = eventInfo.Recurrence.Occurrences.Value;
					}
					if (eventInfo.Recurrence.Until.HasValue)
					{
						// Years past 4500 are mapped to DateTime.MaxValue before the comparison
						// below.
						if (eventInfo.Recurrence.Until.Value.Year > 4500)
						{
							// events beyond 4500 year are considered to be infinity
							eventInfo.Recurrence.Until = DateTime.MaxValue;
						}
						// Until must be at least one minute after the series start in UTC for the
						// recurrence to be kept; otherwise the pattern is cleared and the
						// appointment becomes single. When kept, Until is taken to local time and
						// one minute is subtracted before it becomes PatternEndDate. For example,
						// 18:00 UTC in a UTC+2 zone gives 19:59 local.
						if (eventInfo.Recurrence.Until.Value >= appointment.StartUTC.AddSeconds(60))
						{
							var pattern = eventInfo.Recurrence.Until.Value;
							pattern = pattern.ToLocalTime();
							DateTime p = pattern.AddSeconds(-60);
							try
							{
								// If Outlook rejects the end date, it is retried once through
								// SanitizeDateTime; a second failure reaches the outer catch.
								recurrPattern.PatternEndDate = CalendarConvert.ConvertToAlternativeCalendar(p);
							}
							catch (Exception)
							{
								recurrPattern.PatternEndDate = SanitizeDateTime(CalendarConvert.ConvertToAlternativeCalendar(p));
							}
						}
						else
						{
							appointment.ClearRecurrencePattern();
						}
					}
				}

				if (eventInfo.Attachments != null)
				{
					// An attachment failure returns false before the reminder and exceptions are
					// handled, and without saving.
					if (!AddAttachmentsOOM(eventInfo.Attachments, appointment.Attachments))
					{
						Logger.Instance.WriteLog("AddAppointment end, err1");
						return false;
					}
				}

				// The next-reminder property is pushed to the start of year 4500 when the folder
				// is public or public read-only. The same happens when a single event ended over 7
				// days ago, or a recurring series has a pattern end date over 7 days ago.
				// Otherwise the property is taken from LastAcknowledge when present, capped at
				// that same value for years beyond 4500. For example, a single meeting that ended
				// 10 days ago gets the far-future value.
				if (eventInfo.Reminder.HasValue)
				{
					appointment.ReminderSet = true;
					appointment.ReminderMinutesBeforeStart = eventInfo.Reminder.Value;
					if (item.ParentFolder.ShareType == ShareType.Public || item.ParentFolder.ShareType == ShareType.PublicReadOnly ||
						!(((eventInfo.Recurrence == null) && (appointment.End.Ticks >= DateTime.Now.AddDays(-7).Ticks)) ||
						  ((eventInfo.Recurrence != null) && (appointment.GetRecurrencePattern().PatternEndDate.Ticks >= DateTime.Now.AddDays(-7).Ticks))))
					{
						// PR_REMINDER_NEXT_TIME
						appointment.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/85600040", new DateTime(4500,1,1));
					}
					else
					{
						// PR_REMINDER_NEXT_TIME
						if (eventInfo.LastAcknowledge.HasValue)
						{
							DateTime vLastAck = eventInfo.LastAcknowledge.Value;
							if (vLastAck.Year > 4500)
							{
								vLastAck = new DateTime(4500,1,1);
							}
							else
							{
								vLastAck = CalendarConvert.ConvertToAlternativeCalendar(vLastAck);
							}
							appointment.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/85600040", vLastAck);
						}
					}
				}

				// handle recurrence exceptions
				if (eventInfo.Recurrence != null && eventInfo.Exceptions != null)
				{
					// Saved first so the recurrence set above is committed before occurrences are
					// looked up.
					appointment.Save();
					if (!AddExceptionsOOM(eventInfo.Exceptions, appointment,item))
					{
						Logger.Instance.WriteLog("AddAppointment end, err2");
						return false;
					}
				}
				// The final save happens after all fields, recurrence and exceptions are set; an
				// early return on attachment or exception failure skips it.
				appointment.Save();
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException(String.Format("EventItemManager Addappointment Exception"), e);
				return false;
			}

			Logger.Instance.WriteLog(LogLevel.NormalPriority, "AddAppointment ended");
			return true;
		}

		/// <summary>
		/// Applies each ExceptionInfo to the matching occurrence of the appointment's recurrence. A
		/// per-exception error is logged and only that exception is skipped. False comes back only
		/// from an attachment failure or an error outside the loop, such as getting the pattern.
		/// modifiedAppt is released in the inner finally after every pass, including deletes and
		/// continues; the pattern is released in the outer finally.
		/// </summary>
		private bool AddExceptionsOOM(ExceptionsInfo exceptions, AppointmentItem appointment, Item item)
		{
			RecurrencePattern oRecPattern = null;
			try
			{
				oRecPattern = appointment.GetRecurrencePattern();
				AppointmentItem modifiedAppt = null;

				foreach (ExceptionInfo exceptInfo in exceptions.Exceptions)
				{
					try
					{
						// missing exceptions in recurrence
						if (!exceptInfo.ExceptionStartTime.HasValue)
						{
							continue;
						}
						// The occurrence is located by its original start, converted to local
						// time; this is the UTC ExceptionStartTime that GetItem writes. A failed
						// lookup lands in the catch below and only this exception is skipped.
						DateTime dtmExceptionStartTime = CalendarConvert.ConvertToAlternativeCalendar(exceptInfo.ExceptionStartTime.Value);
						DateTime timeOfException = dtmExceptionStartTime.ToLocalTime();

						modifiedAppt = oRecPattern.GetOccurrence(timeOfException);
						if (modifiedAppt != null)
						{
							// A deleted occurrence is removed and nothing else is applied; the
							// finally still releases it.
							if (exceptInfo.IsDeleted.HasValue && exceptInfo.IsDeleted.Value)
							{
								modifiedAppt.Delete(); // should trigger exception with isdeleted flag set to true
								continue;
							}

							if (exceptInfo.AllDayEvent.HasValue)
							{
								modifiedAppt.AllDayEvent = exceptInfo.AllDayEvent.Value;
							}
							if (modifiedAppt.AllDayEvent)
							{
								if (exceptInfo.Start.HasValue)
								{
									modifiedAppt.Start = CalendarConvert.ConvertToAlternativeCalendar(exceptInfo.Start.Value);
								}
								if (exceptInfo.End.HasValue)
								{
									modifiedAppt.End = CalendarConvert.ConvertToAlternativeCalendar(exceptInfo.End.Value);
								}
							}
							else
							{
								if (exceptInfo.Start.HasValue)
								{
									modifiedAppt.Start = CalendarConvert.ConvertToAlternativeCalendar(exceptInfo.Start.Value).ToLocalTime();
								}
								if (exceptInfo.End.HasValue)
								{
									modifiedAppt.End = CalendarConvert.ConvertToAlternativeCalendar(exceptInfo.End.Value).ToLocalTime();
								}
							}
							if (exceptInfo.BusyStatus.HasValue)
							{
								// Applied only when present, converted from the nullable value to
								// the Outlook enum.
								modifiedAppt.BusyStatus = (OlBusyStatus)Convert.ToInt32(exceptInfo.BusyStatus);
							}
							if (exceptInfo.Location != null)
							{
								modifiedAppt.Location = exceptInfo.Location;
							}
							if (exceptInfo.Reminder.HasValue)
							{
								modifiedAppt.ReminderSet = true;
								modifiedAppt.ReminderMinutesBeforeStart = exceptInfo.Reminder.Value;
								// Same 7-day and public-folder rule as the series reminder, judged
								// on this occurrence's end. LastAcknowledge is converted directly
								// here, with no 4500 cap.
								if (item.ParentFolder.ShareType == ShareType.Public || item.ParentFolder.ShareType == ShareType.PublicReadOnly ||
									!((modifiedAppt.End.Ticks >= DateTime.Now.AddDays(-7).Ticks)))
								{
									modifiedAppt.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/85600040", new DateTime(4500,1,1));
								}
								else
								{
									if (exceptInfo.LastAcknowledge.HasValue)
									{
										DateTime vLastAck = CalendarConvert.ConvertToAlternativeCalendar(exceptInfo.LastAcknowledge.Value);
										modifiedAppt.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/85600040", vLastAck);
									}
								}
							}
							if (exceptInfo.Subject != null)
							{
								modifiedAppt.Subject = exceptInfo.Subject;
							}
							if (exceptInfo.Attachments != null)
							{
								if (!AddAttachmentsOOM(exceptInfo.Attachments, modifiedAppt.Attachments))
								{
									Logger.Instance.WriteLog("AddExceptions end, err1");
									return false;
								}
							}

							// Each modified occurrence is saved on its own; the series itself is
							// saved by AddAppointmentOOM afterwards.
							modifiedAppt.Save();
						}
					}
					catch (Exception e)
					{
						Logger.Instance.WriteLog(String.Format("EventItemManager AddExceptions: {0}\n\n{1}\n",e.Message,e.StackTrace));
						continue;
					}
					finally
					{
						if (modifiedAppt != null && Marshal.IsComObject(modifiedAppt))
						{
							Marshal.ReleaseComObject(modifiedAppt);
							modifiedAppt = null;
						}
					}
				}

			}
			catch (Exception e)
			{
				Logger.Instance.WriteLog(String.Format("EventItemManager AddExceptions general exception: {0}, {1}" ,e.Message, e.StackTrace));
				return false;
			}
			finally
			{
				if (oRecPattern != null && Marshal.IsComObject(oRecPattern))
				{
					Marshal.ReleaseComObject(oRecPattern);
					oRecPattern = null;
				}
			}
			return true;
		}
	}
}

using System;
using Microsoft.Office.Interop.Outlook;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using Zaltavex.OutlookConnectorAddIn.Tools;
using Exception = System.Exception;
using Item = Zaltavex.OutlookConnectorObjects.Objects.Item;

namespace Zaltavex.OutlookConnectorAddIn
{
	/// <summary>
	/// The half of the appointment manager that writes what the object model cannot: the
	/// appointment is filled through the object model (attendees, meeting state, the fields of
	/// AddAppointmentOOM, body), then organizer, UID and sequence through the MAPI wrapper.
	/// </summary>
	public partial class AppointmentItemManagerOOM
	{
		/// <summary>
		/// Writes the parsed event (item.SpecialData) onto the appointment item.EntryID names, or
		/// onto a new one in the item's folder; item.EntryID then names the appointment written.
		/// </summary>
		private bool DisplayItemAttendees(Item item, ref AppointmentItem oItem)
		{
			EventInfo eventInfo = (EventInfo)item.SpecialData;
			Microsoft.Office.Interop.Outlook.Folder folder = SetActiveFolder(item);
			if (folder == null)
			{
				return false;
			}
			if (!string.IsNullOrEmpty(item.EntryID))
			{
				oItem = RootObjectsManagerOOM.Instance.ItemManager.GetItemFromID(item.EntryID) as AppointmentItem;
			}
			if (oItem == null)
			{
				oItem = (AppointmentItem)folder.Items.Add(OlItemType.olAppointmentItem);
			}

			Recipients recipients = oItem.Recipients;
			for (int i = recipients.Count; i > 0; i--)
			{
				recipients.Remove(i);
			}
			if (eventInfo.Attendees != null)
			{
				foreach (AttendeeInfo attendee in eventInfo.Attendees.Attendees)
				{
					Recipient recipient = recipients.Add(string.IsNullOrEmpty(attendee.Name) ? attendee.Email : string.Format("{0} <{1}>", attendee.Name, attendee.Email));
					if (attendee.AttendeeType.HasValue)
					{
						recipient.Type = attendee.AttendeeType.Value;
					}
					if (attendee.Status.HasValue)
					{
						// The response status is the recipient's tracking status (PR_RECIPIENT_TRACKSTATUS).
						recipient.TrackingStatus = attendee.Status.Value;
					}
				}
			}
			if (eventInfo.MeetingStatus.HasValue)
			{
				oItem.MeetingStatus = (OlMeetingStatus)eventInfo.MeetingStatus.Value;
			}
			if (eventInfo.BusyStatus.HasValue)
			{
				oItem.BusyStatus = (OlBusyStatus)eventInfo.BusyStatus.Value;
			}
			oItem.ResponseRequested = eventInfo.ResponseRequested;

			// AddAppointmentOOM saves, and leaves the body in item.SpecialData.
			if (!AddAppointmentOOM(item, eventInfo, oItem))
			{
				return false;
			}
			new OutlookItem(oItem).SetHTML(eventInfo.Body ?? string.Empty);
			oItem.Save();
			item.EntryID = oItem.EntryID;
			return SetMapiProperties(item.EntryID, eventInfo);
		}

		/// <summary>
		/// Organizer, UID (as the global object id) and sequence, through the MAPI wrapper.
		/// </summary>
		private bool SetMapiProperties(string entryId, EventInfo eventInfo)
		{
			ZaltaVex.AppointmentClass appointment = ZaltaVex.Session.GetItemByEntryID(entryId) as ZaltaVex.AppointmentClass;
			if (appointment == null)
			{
				Logger.Instance.WriteLog(LogLevel.Error, string.Format("Appointment {0} not found through MAPI", entryId));
				return false;
			}
			try
			{
				if (!string.IsNullOrEmpty(eventInfo.OrganizerEmail))
				{
					appointment.SetOrganizer(eventInfo.OrganizerEmail, string.IsNullOrEmpty(eventInfo.OrganizerName) ? eventInfo.OrganizerEmail : eventInfo.OrganizerName);
				}
				if (!string.IsNullOrEmpty(eventInfo.Uid))
				{
					appointment.GlobalObjectID = GlobalIdParser.GetGlobaId(eventInfo.Uid);
				}
				if (eventInfo.Sequence.HasValue)
				{
					appointment.Sequence = eventInfo.Sequence.Value;
				}
				appointment.Save();
				return true;
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("Appointment MAPI properties", e);
				return false;
			}
			finally
			{
				appointment.Release();
			}
		}

		/// <summary>
		/// Adds the parsed attachments (parsing them first if nobody has) to the collection.
		/// </summary>
		private bool AddAttachmentsOOM(AttachmentsInfo attachmentsInfo, Attachments attachments)
		{
			if (!attachmentsInfo.Parse())
			{
				return false;
			}
			try
			{
				foreach (AttachmentInfo attachment in attachmentsInfo.Attachments)
				{
					attachments.Add(attachment.FileName, OlAttachmentType.olByValue, attachments.Count + 1, attachment.DisplayName);
				}
				return true;
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("Appointment attachments", e);
				return false;
			}
		}

		/// <summary>
		/// A pattern end Outlook refused: the date alone, no later than 4500-01-01.
		/// </summary>
		private static DateTime SanitizeDateTime(DateTime dateTime)
		{
			return dateTime.Year >= 4500 ? new DateTime(4500, 1, 1) : dateTime.Date;
		}
	}
}

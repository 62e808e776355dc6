/*
 * Turns an XML appointment document into plain data objects. EventInfo.Parse loads a byte buffer
 * or a file, takes the document's first child node and walks its children, matching each element
 * by its exact qualified name (such as "Cal:Start") and filling fields or building nested
 * AttendeesInfo, ExceptionsInfo, RecurrenceInfo and AttachmentsInfo objects that parse their own
 * subtrees. Elements with other names are ignored, and fields whose elements are absent keep their
 * defaults. Dates go through GenericItemManagerOOM.DateConvert and categories through
 * GenericItemManagerOOM.CategoriesImport. Cleanup passes through to the parsed attachments.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Zaltavex;
using Zaltavex.OutlookConnectorAddIn;
using Zaltavex.GarviTra.Log;

namespace Zaltavex.OutlookConnectorAddIn
{
	public class AttendeeInfo
	{
		public string Name;
		public string Email;
		public int? AttendeeType;
		public int? Status;

		/// <summary>
		/// Counts each recognised child that has a first child node and returns true once at least
		/// three were seen. For example, Name, Email and Status give 3 and return true, while Name
		/// and Email alone give 2 and return false. A repeated element is counted again, so two
		/// Name elements plus Email also reach 3.
		/// </summary>
		public bool Parse(XmlNode attendeeNode)
		{
			int count = 0;

			foreach (XmlNode child in attendeeNode.ChildNodes)
			{
				// Empty elements are skipped, so their fields stay null and they add nothing to
				// the count.
				if (child.FirstChild == null)
				{
					continue;
				}

				switch (child.Name)
				{
					case "AttendeeType":
						{
							// Convert.ToInt32 throws FormatException on non-numeric text, and this
							// method does not catch it.
							AttendeeType = Convert.ToInt32(child.FirstChild.Value);
							count++;
						}
						break;

					case "Email":
						{
							Email = child.FirstChild.Value;
							count++;
						}
						break;

					case "Name":
						{
							Name = child.FirstChild.Value;
							count++;
						}
						break;

					case "Status":
						{
							Status = Convert.ToInt32(child.FirstChild.Value);
							count++;
						}
						break;
				}
			}
			return (count >= 3);
		}
	}

	public class ExceptionsInfo
	{
		public List<ExceptionInfo> Exceptions = new List<ExceptionInfo>();

		/// <summary>
		/// Parsing happens in the constructor, so Exceptions is already filled when the object is
		/// returned.
		/// </summary>
		public ExceptionsInfo(XmlNode node)
		{
			Parse(node);
		}

		public bool Parse(XmlNode xmlExceptions)
		{
			foreach (XmlNode exceptionNode in xmlExceptions.ChildNodes)
			{
				ExceptionInfo exceptionInfo = new ExceptionInfo();

				// ExceptionInfo.Parse as shown returns true in every case, so each child node gets
				// an entry, even one with no recognised elements.
				if (exceptionInfo.Parse(exceptionNode))
				{
					Exceptions.Add(exceptionInfo);
				}
			}

			return true;
		}
	}
	public class ExceptionInfo
	{
		public AttachmentsInfo Attachments;
		public DateTime? ExceptionStartTime;
		public bool? IsDeleted;
		public bool? AllDayEvent;
		public string Body;
		public int? BusyStatus;
		public string Categories;
		public DateTime? End;
		public string Location;
		public int? Reminder;
		public DateTime? LastAcknowledge;
		public int? Sensitivity;
		public DateTime? Start;
		public string Subject;

		/// <summary>
		/// Reads FirstChild.Value rather than InnerText, so only the first text node of each
		/// element counts and empty elements are skipped.
		/// </summary>
		public bool Parse(XmlNode exceptionNode)
		{
			foreach (XmlNode child in exceptionNode.ChildNodes)
			{
				if (child.FirstChild == null)
				{
					continue;
				}

				switch (child.Name)
				{
					case "ExceptionStartTime":
						ExceptionStartTime = GenericItemManagerOOM.DateConvert(child.FirstChild.Value, true);
						break;

					case "IsDeleted":
						IsDeleted = (child.FirstChild.Value == "1");
						break;

					case "Cal:AllDayEvent":
						AllDayEvent = (child.FirstChild.Value == "1");
						break;

					case "AirSyncBase:Body":
						Body = AddBody(child);
						break;

					case "Attachments":
						Attachments = AddAttachments(child);
						break;

					case "Cal:BusyStatus":
						BusyStatus = Convert.ToInt32(child.FirstChild.Value);
						break;

					case "Cal:Categories":
						Categories = GenericItemManagerOOM.CategoriesImport(child);
						break;

					case "Cal:End":
						End = GenericItemManagerOOM.DateConvert(child.FirstChild.Value, true);
						break;

					case "Cal:Location":
						Location = child.FirstChild.Value;
						break;

					case "Cal:Reminder":
						Reminder = Convert.ToInt32(child.FirstChild.Value);
						break;

					case "Cal:ReminderDueBy":
						// This is the only date here converted without the second DateConvert
						// argument.
						LastAcknowledge = GenericItemManagerOOM.DateConvert(child.FirstChild.Value);
						break;

					case "Cal:Sensitivity":
						Sensitivity = Convert.ToInt32(child.FirstChild.Value);
						break;

					case "Cal:Start":
						Start = GenericItemManagerOOM.DateConvert(child.FirstChild.Value, true);
						break;

					case "Cal:Subject":
						Subject = child.FirstChild.Value;
						break;
				}
			}

			return true;
		}
		/// <summary>
		/// Returns the Data text only when exactly two Data or Type elements carrying text were
		/// counted. Type is read but not returned. Because count goes up per occurrence, two Data
		/// elements with no Type also give 2 and return the last Data value, while Data alone gives
		/// 1 and returns "".
		/// </summary>
		private string AddBody(XmlNode xmlBody)
		{
			string body = "";
			string type = "";
			int count = 0;
			foreach (XmlNode bodyNode in xmlBody.ChildNodes)
			{
				if (bodyNode.FirstChild == null)
				{
					continue;
				}
				switch (bodyNode.Name)
				{
					case "Data":
						body = bodyNode.FirstChild.Value;
						count++;
						break;

					case "Type":
						type = bodyNode.FirstChild.Value;
						count++;
						break;
				}
			}
			if (count != 2)
			{
				return "";
			}
			return body;
		}
		private AttachmentsInfo AddAttachments(XmlNode node)
		{
			// Only constructs the AttachmentsInfo. EventInfo.AddAttachments also calls its Parse
			// method.
			AttachmentsInfo attachmentsInfo = new AttachmentsInfo(node);
			return attachmentsInfo;
		}
	}

	public class RecurrenceInfo
	{
		public int? RecurrenceType;
		public int? DayOfMonth;
		public int? DayOfWeekMask;
		public int? Interval;
		public int? Instance;
		public int? MonthOfYear;
		public int? Occurrences;
		public DateTime? Until;


		/// <summary>
		/// Parses in the constructor. Recurrence fields whose elements are absent or empty stay
		/// null.
		/// </summary>
		public RecurrenceInfo(XmlNode node)
		{
			Parse(node);
		}

		public bool Parse(XmlNode node)
		{
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.FirstChild == null)
				{
					continue;
				}
				switch (child.Name)
				{
					case "RecurrenceType":
						RecurrenceType = Convert.ToInt32(child.FirstChild.Value);
						break;

					case "DayOfMonth":
						DayOfMonth = Convert.ToInt32(child.FirstChild.Value);
						break;

					case "DayOfWeekMask":
						DayOfWeekMask = Convert.ToInt32(child.FirstChild.Value);
						break;

					case "Interval":
						Interval = Convert.ToInt32(child.FirstChild.Value);
						break;

					case "Instance":
						Instance = Convert.ToInt32(child.FirstChild.Value);
						break;

					case "MonthOfYear":
						MonthOfYear = Convert.ToInt32(child.FirstChild.Value);
						break;

					case "Occurrences":
						Occurrences = Convert.ToInt32(child.FirstChild.Value);
						break;

					case "Until":
						Until = GenericItemManagerOOM.DateConvert(child.FirstChild.Value, true);
						break;

				}
			}
			return true;
		}
	}
	public class EventInfo
	{
		public bool? AllDayEvent;
		public AttachmentsInfo Attachments;
		public AttendeesInfo Attendees;
		public string Body;
		public int? BusyStatus;
		public string Categories;
		public DateTime? End;
		public ExceptionsInfo Exceptions;
		public string Location;
		public int? MeetingStatus;
		public string OrganizerEmail;
		public string OrganizerName;
		public string Uid;
		public RecurrenceInfo Recurrence;
		public int? Reminder;
		public DateTime? LastAcknowledge;
		public bool ResponseRequested;
		public int? Sensitivity;
		public int? Sequence;
		public DateTime? Start;
		public string Subject;
		public string TimeZone;
		public string TimeZoneID;
		public DateTime? SubmitTime;
		public bool Undisclosed;


		/// <summary>
		/// Any exception from loading or from Parse(XmlNode), such as malformed XML or non-numeric
		/// text reaching Convert.ToInt32, is logged, and false is returned.
		/// </summary>
		public bool Parse(Byte[] buffer)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				MemoryStream ms = new MemoryStream(buffer);
				doc.Load(ms);

				return Parse(doc.FirstChild);
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("Unable to parse appointment file", e);
				return false;
			}
		}
		/// <summary>
		/// Same flow as the buffer overload, but it logs the file name before loading.
		/// </summary>
		public bool Parse(string appointmentFilename)
		{
			try
			{
				Logger.Instance.WriteLog("Parsing Appointment " + appointmentFilename);
				XmlDocument doc = new XmlDocument();
				doc.Load(appointmentFilename);

				return Parse(doc.FirstChild);
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("Unable to parse appointment file", e);
				return false;
			}
		}

		public AttachmentsInfo AddAttachments(XmlNode node, out bool success)
		{
			AttachmentsInfo attachmentsInfo = new AttachmentsInfo(node);
			// success reports the outcome of AttachmentsInfo.Parse, while the object is returned
			// either way.
			success = attachmentsInfo.Parse();
			return attachmentsInfo;
		}

		protected string AddBody(XmlNode xmlBody, out bool success)
		{
			string body = "";
			string type = "";
			int count = 0;
			// success stays false unless both a Data and a Type element with text were counted, in
			// the same way as ExceptionInfo.AddBody.
			success = false;
			foreach (XmlNode bodyNode in xmlBody.ChildNodes)
			{
				if (bodyNode.FirstChild == null)
				{
					continue;
				}
				switch (bodyNode.Name)
				{
					case "Data":
						body = bodyNode.FirstChild.Value;
						count++;
						break;

					case "Type":
						type = bodyNode.FirstChild.Value;
						count++;
						break;
				}
			}
			if (count != 2)
			{
				return "";
			}
			success = true;
			return body;
		}
		/// <summary>
		/// success starts true and is overwritten by every AirSyncBase:Body or Attachments element,
		/// so the result reflects whichever of them came last. A failing body followed by
		/// attachments that parse returns true. Events with neither element return true.
		/// </summary>
		public bool Parse(XmlNode xmlEvent)
		{
			bool success = true;

			foreach (XmlNode child in xmlEvent.ChildNodes)
			{
				// InnerText joins the text of all descendants and is "" for empty elements.
				// Convert.ToInt32 then throws on "", and the Parse overloads that load the
				// document catch this.
				string val = child.InnerText;
				switch (child.Name)
				{
					case "Cal:AllDayEvent":
						AllDayEvent = (val == "1");
						break;

					case "Cal:Attendees":
						Attendees = new AttendeesInfo(child);
						break;

					// Cal:Body and AirSyncBase:Body both write Body, so the one that appears later
					// in the document wins.
					case "Cal:Body":
						Body = val;
						break;

					case "AirSyncBase:Body":
						Body = AddBody(child, out success);
						break;

					case "Cal:BusyStatus":
						BusyStatus = Convert.ToInt32(val);
						break;

					case "Cal:Categories":
						Categories = GenericItemManagerOOM.CategoriesImport(child);
						break;

					case "Cal:Start":
						Start = GenericItemManagerOOM.DateConvert(val, true);
						break;

					case "Cal:End":
						End = GenericItemManagerOOM.DateConvert(val, true);
						break;

					case "Cal:Exceptions":
						Exceptions = new ExceptionsInfo(child);
						break;

					case "Cal:Location":
						Location = val;
						break;

					case "Cal:MeetingStatus":
						MeetingStatus = Convert.ToInt32(val);
						break;

					case "Cal:OrganizerEmail":
						OrganizerEmail = val;
						break;

					case "Cal:OrganizerName":
						OrganizerName = val;
						break;

					case "Cal:Recurrence":
						Recurrence = new RecurrenceInfo(child);
						break;

					case "Cal:Reminder":
						Reminder = Convert.ToInt32(val);
						break;

					// Sequence, ReminderDueBy, Sensitivity, Undisclosed, ZaltaVexFlags,
					// Attachments and TimeZoneID are matched without the Cal: prefix.
					case "Sequence":
						Sequence = Convert.ToInt32(val);
						break;

					case "Cal:Subject":
						Subject = val;
						break;

					case "Cal:UID":
						Uid = val;
						break;

					case "ReminderDueBy":
						LastAcknowledge = GenericItemManagerOOM.DateConvert(val, true);
						break;

					case "Sensitivity":
						Sensitivity = Convert.ToInt32(val);
						break;

					case "Undisclosed":
						Undisclosed = (val == "1");
						break;

					case "ZaltaVexFlags":
						SetZaltaVexFlags(val);
						break;

					case "Attachments":
						Attachments = AddAttachments(child, out success);
						break;

					case "Cal:TimeZone":
						TimeZone = val;
						break;

					case "TimeZoneID":
						TimeZoneID = val;
						break;

					case "Cal:DTStamp":
						SubmitTime = GenericItemManagerOOM.DateConvert(val, true);
						break;

				}
			}

			return success;
		}

		/// <summary>
		/// Releases only the attachments. The other fields hold plain values.
		/// </summary>
		public void Cleanup()
		{
			if (Attachments != null)
			{
				Attachments.Cleanup();
			}
		}

		/// <summary>
		/// Sets ResponseRequested when bit 32 is present and never clears it. For example, "33"
		/// gives 33 &amp; 32 = 32 and sets it, "16" leaves it unchanged, and non-numeric text fails
		/// TryParse and is ignored.
		/// </summary>
		void SetZaltaVexFlags(string flagsString)
		{
			int flags = 0;
			if (int.TryParse(flagsString, out flags))
			{
				if ((flags & 32) == 32)
				{
					ResponseRequested = true;
				}
			}
		}
	}
}

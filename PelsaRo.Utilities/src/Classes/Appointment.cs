/*
 * Holds one appointment's details plus a list pairing each appointment status with the message
 * status recorded for it. SetCommsStatus adds or updates a pairing, GetCommsStatus reads it back,
 * and MatchesCommsStatus checks another appointment's current pairing against this list.
 */
namespace PelsaRo.Utilities.Classes
{
	public class Appointment
	{
		public class CommsStatusClass
		{
			public AppointmentStatus AppointmentStatus { get; set; }
			public MessageStatus MessageStatus { get; set; }
		}

		private List<CommsStatusClass> commsStatus;

		public string ID { get; set; }
		public string Clinician { get; set; }
		public string ClinicType { get; set; }
		public DateTime Start { get; set; }
		public AppointmentStatus Status { get; set; }
		public bool Overlooked { get; set; }
		public bool UpToDate { get; set; }
		/// <summary>
		/// Never returns null: a missing or null-assigned list is replaced by an empty one on the
		/// next read.
		/// </summary>
		public List<CommsStatusClass> CommsStatus
		{
			get
			{
				if(commsStatus == null)
				{
					commsStatus = new List<CommsStatusClass>();
				}
				return commsStatus;
			}
			set
			{
				commsStatus = value;
			}
		}
		public Person Person { get; set; }

		/// <summary>
		/// Updates the first entry for this appointment status if one exists, otherwise appends a
		/// new entry.
		/// </summary>
		public void SetCommsStatus(AppointmentStatus appointmentStatus, MessageStatus messageStatus)
		{
			var status = CommsStatus.Find(c => c.AppointmentStatus == appointmentStatus);
			if(status == null)
			{
				CommsStatus.Add(new CommsStatusClass() { AppointmentStatus = appointmentStatus, MessageStatus = messageStatus });
			}
			else
			{
				status.MessageStatus = messageStatus;
			}
		}

		public MessageStatus GetCommsStatus(AppointmentStatus appointmentStatus)
		{
			var status = CommsStatus.Find(c => c.AppointmentStatus == appointmentStatus);
			if(status != null)
			{
				return status.MessageStatus;
			}
			return MessageStatus.Unknown;
		}

		public bool MatchesCommsStatus(Appointment appointment)
		{
			// True when this list has an entry for the other appointment's Status with the message
			// status the other records for it; if the other has none, that is Unknown, so an
			// Unknown entry here still matches.
			return CommsStatus.Exists(c => c.AppointmentStatus == appointment.Status && c.MessageStatus == appointment.GetCommsStatus(appointment.Status));
		}

		public override string ToString()
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(this);
		}
	}

	public class AppointmentEventArgs : EventArgs
	{
		public List<Appointment> Appointments { get; set; }
	}
}

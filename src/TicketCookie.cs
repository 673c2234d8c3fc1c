/*
 * Holds the fields of a login ticket and fills them from text in which each field appears as
 * name:value followed by '*'. parseTicket finds each known name, takes the text up to the next
 * '*', and parses the two times as long integers.
 */
using System;

namespace SSO_AssertClient
{
    public class TicketCookie
    {
		public string ticketId = string.Empty;
		public string ticketVersion = string.Empty;
		public string userAccount = string.Empty;
		public string sessionid = string.Empty;
		public string loginPlace = string.Empty;
		public long createTime;
		public long validTime;
		public int maxAge;

		/// <summary>
		/// Absent fields keep their previous values, and maxAge is never set here. Each offset is
		/// the length of the name plus colon: in "ticketId:abc*version:2*" the value starts at 9
		/// and ends before the '*' at 12, giving abc, and version gives 2. Non-numeric times make
		/// long.Parse throw, uncaught.
		/// </summary>
		public void parseTicket(string ticketContent)
		{
			int index = 0;
			if (ticketContent == null || ticketContent.Length == 0)
			{
				return;
			}

			if (ticketContent.Contains("ticketId"))
			{
				index = ticketContent.IndexOf("ticketId:");
				ticketId = ticketContent.Substring(index + 9, ticketContent.IndexOf("*", index + 9) - index - 9);
			}

			if (ticketContent.Contains("version"))
			{
				index = ticketContent.IndexOf("version:");
				ticketVersion = ticketContent.Substring(index + 8, ticketContent.IndexOf("*", index + 8) - index - 8);
			}

			if (ticketContent.Contains("userAccount"))
			{
				index = ticketContent.IndexOf("userAccount:");
				userAccount = ticketContent.Substring(index + 12, ticketContent.IndexOf("*", index + 12) - index - 12);
			}

			if (ticketContent.Contains("sessionid"))
			{
				index = ticketContent.IndexOf("sessionid:");
				sessionid = ticketContent.Substring(index + 10, ticketContent.IndexOf("*", index + 10) - index - 10);
			}

			if (ticketContent.Contains("loginPlace"))
			{
				index = ticketContent.IndexOf("loginPlace:");
				loginPlace = ticketContent.Substring(index + 11, ticketContent.IndexOf("*", index + 11) - index - 11);
			}

			if (ticketContent.Contains("createTime"))
			{
				index = ticketContent.IndexOf("createTime:");
				string strCreateTime = ticketContent.Substring(index + 11, ticketContent.IndexOf("*", index + 11) - index - 11);
				if (strCreateTime != null && strCreateTime.Length != 0)
				{
					createTime = long.Parse(strCreateTime);
				}
			}

			if (ticketContent.Contains("validTime"))
			{
				index = ticketContent.IndexOf("validTime:");
				string strValidTime = ticketContent.Substring(index + 10, ticketContent.IndexOf("*", index + 10) - index - 10);
				if (strValidTime != null && strValidTime.Length != 0)
				{
					validTime = long.Parse(strValidTime);
				}
			}
		}
    }
}

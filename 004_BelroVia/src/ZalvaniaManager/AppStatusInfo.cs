/*
 * Holds the size text, date text, state, timestamp and GUI flag for one application, all set by
 * the constructor.
 */
using AMService;
using System;

namespace ZalvaniaManager
{
	public class AppStatusInfo
	{
		public string Size;
		public string Date;
		public ApplicationState Status;
		public DateTime TimeStamp;


		public bool IsGuiApplication;

		public AppStatusInfo( string size, string date, ApplicationState status, DateTime timestamp, bool isGuiApplication)
		{
			Size		  =  size;
			Date	      =  date;
			Status        =  status;
			TimeStamp     =  timestamp;
			IsGuiApplication = isGuiApplication;
		}
	}
}

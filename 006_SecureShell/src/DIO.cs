/*
 * Exposes static entry points that open, resume and close a ModuleExplorer window.
 * DisplayModuleInfo passes the caller's callback pointers and owner handle into a new explorer.
 * The other two calls act on ModuleExplorer.Instance.
 */
using System;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;

namespace SecureShell
{
	public class DIO
	{
		public static char Separator = ':';

		public static void DisplayModuleInfo(string controlString, string controlName, int iAllowServicePack, int iCyberSecure, IntPtr pFinishedFunction, IntPtr pGetInformationFunction, IntPtr pServicePackFunction, IntPtr pOwner)
		{
			// controlString is split on Separator into the list the explorer receives, so "a:b"
			// becomes two entries.
			ModuleExplorer exp = new ModuleExplorer(controlString.Split(Separator), controlName,
													iAllowServicePack, iCyberSecure,
													pFinishedFunction, pGetInformationFunction, pServicePackFunction,
													pOwner);
			exp.Show();
		}

		public static void ResumeServicePack()
		{
			// Resume and close do nothing when no explorer instance exists.
			if(ModuleExplorer.Instance != null)
			{
				ModuleExplorer.Instance.ResumeServicePack();
			}
		}

		public static void CloseModuleExplorer()
		{
			if(ModuleExplorer.Instance != null)
			{
				ModuleExplorer.Instance.Enabled = true;
				ModuleExplorer.Instance.Close();
			}
		}
	}
}

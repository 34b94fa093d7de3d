namespace WinPanel
{
	public static class IP
	{
		public static bool IsValidAddress(string ipAddress)
		{
			if (ipAddress == null) return false;

			string[] parts = ipAddress.Split('.');
			if (parts.Length != 4) return false;

			for (int i = 0; i < 4; i++)
			{
				if (!byte.TryParse(parts[i], out _)) return false;
			}
			return true;
		}
	}
}

using System;

namespace ProcessWatcher.NET
{
	/// <summary>
	/// Version
	/// </summary>
	public class Version
	{
		public Version()
        {
        }

		// Version string goes here
		static public string version
		{
			get
			{
                // Fixed literal, so every caller always sees the demo edition.
                return ("demo");
            }
		}

	}
}

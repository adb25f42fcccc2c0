/*
 * Reports the local machine's network name from the runtime environment.
 */
using System;

namespace Selrinor
{
	public class Computer
	{
		public static string GetName()
		{
			return Environment.MachineName;
		}
	}
}

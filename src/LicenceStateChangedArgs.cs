/*
 * Carries one licence state to LicenceStateChanged handlers. LicenceManager fills in the status,
 * the trial flag, a count and usability, which holds for a Valid or EvaluationLicence status or a
 * running trial, and then invokes the handler.
 */
using System;

namespace midaLio
{
	internal sealed class LicenceStateChangedArgs : EventArgs
	{
		private bool usable;

		private bool trial;

		private int daysRemaining;

		private LicenceStatus status;

		public bool IsUsable()
		{
			return usable;
		}

		public void SetUsable(bool value)
		{
			usable = value;
		}

		public bool IsTrial()
		{
			return trial;
		}

		public void SetTrial(bool value)
		{
			trial = value;
		}

		public int GetDaysRemaining()
		{
			return daysRemaining;
		}

		public void SetDaysRemaining(int value)
		{
			daysRemaining = value;
		}

		public LicenceStatus GetStatus()
		{
			return status;
		}

		public void SetStatus(LicenceStatus value)
		{
			status = value;
		}
	}
}

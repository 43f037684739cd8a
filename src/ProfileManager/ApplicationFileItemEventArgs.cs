/*
 * Event data that carries one ApplicationFileItem, which stays null when the parameterless
 * constructor is used.
 */
using System;

namespace Intel.SmartPinLib.ProfileManager
{
    public class ApplicationFileItemEventArgs : EventArgs
    {
        private ApplicationFileItem _appFile;

		public ApplicationFileItemEventArgs()
		{

		}

		public ApplicationFileItemEventArgs(ApplicationFileItem appFile)
		{
			AppFile = appFile;
		}

        public ApplicationFileItem AppFile
		{
			get { return _appFile; }
			set { _appFile = value; }
		}
    }
}

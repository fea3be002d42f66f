using System;
using System.Threading;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        /*
         * Starts the transfer on a background thread.
         */
        public void StartTransferThread()
        {
            try
            {
                ST_TransferStatus = "Running";

                SR_TransferThread = new Thread(() => { StartTransfer(); });
                SR_TransferThread.IsBackground = true;
                SR_TransferThread.Start();
            }
            catch (Exception ex)
            {
                WriteLogFile("Excp(StartTransferThread()). Ex -- " + ex.Message.ToString(), 0, 1);
            }
        }

        private void IncrementSplitFilesTransferred()
        {
            try 
            {
                FTPBytesTransferred += FTPBytesTransferred;
            }
            catch (Exception)
            {
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;

namespace Taltebex.S3FileTransfer
{
    /// <summary>
    /// this class is essentially a list of Transfer Descriptions.
    /// </summary>
	public class TransferDescriptions: List<TransferDescription>
	{
		public DateTime Created { get; private set; }

		public TransferDescriptions()
		{
			Created = DateTime.Now;
		}

		public TransferDescription CreateDescription(string fn, int MaxPartRetries = 10)
		{
			TransferDescription td = new TransferDescription(fn, MaxPartRetries);
			// Parent is set before the description becomes visible in the list to other threads.
			td.Parent = this;

			lock (this)
			{   // should be totally unnecessry given the typical lifecycle of a TD
				Add(td);	// this td is associated with a file of some kind, upload or download
			}

			return td;
		}

		/// <summary>
		/// Removes a description under the same lock that the searches take.
		/// </summary>
		public new bool Remove(TransferDescription td)
		{
			lock (this)
			{
				return base.Remove(td);
			}
		}

        /// <summary>
        /// Lets me find any uploader or downloader associated with what is described by a description file name.
		/// Will not return finished TDs. Use FindDescriptionFileFinished for that purpose.
        /// </summary>
        /// <param name="fn">a description file name</param>
        /// <returns></returns>
        public TransferDescription FindDescriptionFile(string fn)
		{
			// Any exception during the search, such as a null DescriptionFile, yields null, the
			// same as not found.
			try
			{
				lock (this)   // otherwise a td might be removed while we are searching
				{
					foreach (TransferDescription td in this)
					{
						// Returns the first unfinished match in insertion order; a later entry for
						// the same file is never reached.
						if (td.DescriptionFile.Equals(fn) && !td.Finished)
						{
							return td;
						}
					}
				}
			}
			catch (Exception)
			{
				return null;
			}

			return null;
		}

		public TransferDescription FindDescriptionFileFinished(string fn, bool archived)
		{
			try
			{
				lock (this)   // otherwise a td might be removed while we are searching
				{
					foreach (TransferDescription td in this)
					{
						// Matches only finished transfers whose Archived flag equals the argument,
						// so each call finds archived or unarchived ones but not both.
						if (td.DescriptionFile.Equals(fn) && td.Finished && td.Archived == archived)
						{
							return td;
						}
					}
				}
			}
			catch (Exception)
			{
				return null;
			}

			return null;
		}
		/// <summary>
		/// Returns TDE for the specific description file IF found finished (Completed or Failed) or in Paused state
		/// </summary>
		public TransferDescription FindDescriptionFileFinishedOrPaused(string fn)
		{
			try
			{
				lock (this)   // otherwise a td might be removed while we are searching
				{
					foreach (TransferDescription td in this)
					{
						if (td.DescriptionFile.Equals(fn))
						{
							// Paused transfers count here even though they are not Finished.
							if (td.Finished || td.State == TransferDescription.TransferStates.Paused)
							{
								return td;
							}
						}
					}
				}
			}
			catch (Exception)
			{
				return null;
			}

			return null;
		}

		public TransferDescription FindSource(string fn)
		{
			try
			{
				lock (this)
				{
					foreach (TransferDescription td in this)
					{
						// Transfers without a Source are skipped rather than compared.
						if (td.Source != null && td.Source.Equals(fn) && !td.Finished)
						{
							return td;
						}
					}
				}
			}
			catch (Exception)
			{
				return null;
			}

			return null;
		}


		public TransferDescription FindSourceFinished(string fn)
		{
			try
			{
				lock (this)
				{
					foreach (TransferDescription td in this)
					{
						if (td.Source != null && td.Source.Equals(fn) && td.Finished)
						{
							return td;
						}
					}
				}
			}
			catch (Exception)
			{
				return null;
			}

			return null;
		}

        /// <summary>
        /// Returns a part if we know it
        /// </summary>
        public Part FindPartByUploadIdAndPartNum(string id, long partNum)
		{
			lock (this)   // otherwise a td might be added or removed while we are searching
			{
				foreach (TransferDescription td in this)
				{
					if (td.Parts != null)
					{
						lock (td.Parts)
						{
							foreach (Part part in td.Parts)
							{
								if (part.UploadId == id && part.PartNum == partNum)
								{
									return part;
								}
							}
						}
					}
				}
			}

			return null;
		}

        /// <summary>
        /// returns active thread number in all transfers
        /// </summary>
        public int GetActiveThreadsNumber()
        {
            int res = 0;
            // Each transfer's parts are locked one at a time, so the total is not a single
            // snapshot across transfers.
            lock (this)
            {
                foreach (TransferDescription td in this)
                {
                    res += GetActiveThreadsNumber(td);
                }
            }
            return res;
        }

        /// <summary>
		/// returns active thread number in a given transfer
		/// </summary>
		public int GetActiveThreadsNumber(TransferDescription td)
        {
            // A missing transfer or one with no parts list counts as zero threads.
            if (td == null || td.Parts == null)
            {
                return 0;
            }
            int res = 0;
            lock (td.Parts)
            {
                foreach (Part p in td.Parts)
                {
                    // Counts a part's thread as active unless it is Unstarted or Stopped. Flag
                    // combinations such as Running or WaitSleepJoin or Background all count, so a
                    // thread blocked in a wait still adds one.
                    if (p.Thread != null && ((p.Thread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) == 0))
                    {
                        res++;
                    }
                }
            }

            return res;
        }
	}
}

/*
 * Runs one patch pass against a remote patch location. Patch builds a fresh PatchRunner for each
 * call, so counters start at zero each time, while credentials, repair mode and event subscribers
 * stay on the manager. The runner downloads the version file to a temporary file and uses its
 * DataFile entry to fetch the data file into a per-install cache path. It then loads the file
 * list, checks each entry against disk and raises CheckCompleted so a subscriber can cancel.
 * Finally it creates directories and downloads the needed files in list order. A failed step or a
 * cancel ends with PatchFailed and UpdateFailed.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using Patcher.Client;
using Patcher.Files;

namespace Patcher.Manager
{
	public sealed class PatchManager
	{
		public PatchManager()
		{
			this.Username = null;
			this.Password = null;
		}

		public PatchResult Patch( string localDirectory, string patchBaseUrl )
		{
			// Two calls never share counters or the current file name.
			return new PatchRunner( this ).Patch( localDirectory, patchBaseUrl );
		}

		// Event Handlers
		public event PatchCheckCompletedEventHandler CheckCompleted;
		public event PatchCheckProgressChangedEventHandler CheckProgressChanged;
		public event PatchDownloadProgressChangedEventHandler DownloadProgressChanged;
		public event FileRequestFailedEventHandler FileRequestFailed;
		public event EventHandler PatchDataLoadFailed;
		public event EventHandler PatchDataLoadSucceeded;
		public event EventHandler PatchFailed;
		/// <summary>
		/// Every event is raised directly on the thread that called Patch.
		/// </summary>
		public event EventHandler PatchSucceeded;

		// Properties
		public string Username
		{
			get
			{
				return mUsername;
			}
			set
			{
				mUsername = value;
			}
		}

		public string Password
		{
			get
			{
				return mPassword;
			}
			set
			{
				mPassword = value;
			}
		}

		public bool RepairMode
		{
			get
			{
				return mRepairMode;
			}
			set
			{
				mRepairMode = value;
			}
		}

		// Variables
		private string mUsername;
		private string mPassword;
		/// <summary>
		/// Copied into every request the runner creates, including the version and data file
		/// requests.
		/// </summary>
		private bool mRepairMode;

		/// <summary>
		/// Holds the state of a single pass: the counters and current file name read by the event
		/// raisers, and the manager whose settings and events it uses.
		/// </summary>
		private sealed class PatchRunner
		{
			public PatchRunner( PatchManager patchManager )
			{
				mManager = patchManager;
			}

			public PatchResult Patch( string localDirectory, string patchBaseUrl )
			{
				// Made absolute first so the cache key built from it does not depend on the
				// current directory; a relative and a full path to the same folder map to the same
				// data file.
				localDirectory = Path.GetFullPath( localDirectory );

				FileRequest request;
				FileRequestResult requestResult;

				// Create a temporary file
				string tempFile = Path.GetTempFileName( );

				// Get the version file.
				request = this.CreateRequest( );
				// GetTempFileName creates an empty file, so each path below removes it: the
				// finally after loading, or the delete in the final else.
				request.LocalFile = tempFile;
				// GetFullUrl adds a missing trailing slash to the base before resolving the name
				// against it.
				request.RemoteFile = UrlUtility.GetFullUrl( patchBaseUrl, PatcherVersionFile.DefaultName );

				// Retrieve the version file - there's no need to verify it since it's not terribly important
				requestResult = request.Request( FileRequestFlags.SkipVerification | FileRequestFlags.AlwaysRetrieve | FileRequestFlags.DontWriteTimestamp );

				// Only an Updated result counts as having the version file; any other result is
				// treated as a data load failure.
				if ( requestResult == FileRequestResult.Updated )
				{
					PatcherVersionFile versionFile = new PatcherVersionFile( );

					try
					{
						// Load the version file
						versionFile.Load( tempFile );
					}
					catch ( SerializationException )
					{
						// Version file is corrupt
						Debug.Assert( false );

						this.RaisePatchDataLoadFailed( );
						this.RaisePatchFailed( );
						// The finally still runs on this return, so the temporary file is removed.
						return PatchResult.UpdateFailed;
					}
					finally
					{
						File.Delete( tempFile );
					}

					// Derived from the absolute directory and the URL as passed, so one install
					// keeps reusing one cached data file.
					string dataFilePath = PatcherDataFile.GetDefaultSavePath( localDirectory, patchBaseUrl );

					// Download the data file
					request = this.CreateRequestForFile( versionFile.DataFile, dataFilePath, patchBaseUrl );
					// Called without flags, so FileRequest's defaults apply, with the expected
					// size, time and hash taken from the version file's DataFile entry.
					requestResult = request.Request( );

					// Any result but Error continues, so a cached copy that needed no fetch is
					// loaded too.
					if ( requestResult != FileRequestResult.Error )
					{
						// Load the data file
						PatcherDataFile dataFile = new PatcherDataFile( );

						try
						{
							// Loads from the path the request resolved, not from dataFilePath
							// itself.
							dataFile.Load( request.LocalFile );
						}
						catch ( SerializationException )
						{
							// Data file is corrupt
							Debug.Assert( false );

							this.RaisePatchDataLoadFailed( );
							this.RaisePatchFailed( );
							return PatchResult.UpdateFailed;
						}

						this.RaisePatchDataLoadSucceeded( );

						// Whittle down the list to files that need to be updated
						ArrayList patchList = new ArrayList( );

						// Total is the entry count, so the check reaches 100 percent when the loop
						// ends.
						mProgressCheck.Total = dataFile.Files.FileCount;

						foreach ( PatcherFile file in dataFile.Files )
						{
							mCurrentFile = file.LocalFile;
							// Raised before the check, so handlers see the file about to be
							// checked with the count finished so far; for the third of five
							// entries, Current is 2.
							this.RaiseCheckProgressChanged( );

							// Entries resolve against the install directory and the data file's
							// own base address, not the URL passed to Patch.
							request = this.CreateRequestForFile( file, localDirectory, dataFile.RemoteBaseAddress );

							if ( request.IsRequestNecessary( ) )
							{
								PatchItem patchItem = new PatchItem( );
								patchItem.File = file;
								patchItem.Request = request;

								patchList.Add( patchItem );

								// Compressed sizes feed the download total and uncompressed sizes
								// the decompressed total, for needed files only.
								mProgressBytesPatch.Total += file.FileSizeCompressed;
								mProgressBytesPatchD.Total += file.FileSize;
								mProgressFilesPatch.Total++;
							}

							mProgressCheck.Current++;
						}

						// The check event raised after the loop reports Current equal to Total,
						// with the last file's name still set.
						bool cancel = false;

						// Fire the completed event
						this.RaiseCheckProgressChanged( );

						if ( this.PatchManager.CheckCompleted != null )
						{
							// The count cannot exceed the entry count, which is an int, so the
							// cast keeps its value.
							PatchCheckCompletedEventArgs e = new PatchCheckCompletedEventArgs( mProgressBytesPatch.Total, mProgressBytesPatchD.Total, ( int )mProgressFilesPatch.Total );
							this.PatchManager.CheckCompleted( this.PatchManager, e );

							// All handlers share one args object, so the Cancel value left after
							// the last handler decides.
							cancel = e.Cancel;
						}

						// A cancelled pass falls through to PatchFailed and UpdateFailed, the same
						// as a failure.
						if ( !cancel )
						{
							// With nothing to update, the pass succeeds without creating any
							// directories.
							if ( patchList.Count == 0 )
							{
								this.RaisePatchSucceeded( );
								return PatchResult.NoUpdateNeeded;
							}

							// Create any directories that are needed
							foreach ( string dir in dataFile.Directories )
							{
								// The names passed IsSafeRelativePath when loaded; CreateDirectory
								// also creates missing parents.
								string path = Path.Combine( localDirectory, dir );

								if ( !Directory.Exists( path ) )
									Directory.CreateDirectory( path );
							}

							// Download the files that are needed
							foreach ( PatchItem item in patchList )
							{
								mCurrentFile = item.File.LocalFile;

								mProgressBytesFile.Current = 0;
								// The file counter resets for each file and starts against its
								// compressed size. Next, an entry whose name ends in ".ini" in any
								// case is not downloaded if that file already exists locally; it
								// is counted as completed instead.
								mProgressBytesFile.Total = item.File.FileSizeCompressed;

								// All This to check is the file exists and if its ini ignore it.
								if(item != null && item.File != null && item.File.LocalFile.ToLower().EndsWith(".ini"))
								{
									// A kept file counts as done, so the final progress still
									// reaches its totals.
									if(File.Exists(Path.Combine(localDirectory, item.File.LocalFile))){ this.CompleteFile( item.File ); continue; }
								}

								// Attached only after the skip check, so skipped files raise no
								// Update events.
								item.Request.ProgressChanged += new FileRequestProgressChangedEventHandler( this.OnFileProgressChanged );
								this.RaiseDownloadProgressChanged( PatchDownloadProgressChangeType.FileStarted );

								// AlwaysRetrieve forces the download, although IsRequestNecessary
								// was already asked, and no SkipVerification flag is given.
								requestResult = item.Request.Request( FileRequestFlags.AlwaysRetrieve );

								switch ( requestResult )
								{
									// Only Updated moves on; the first failing file stops the
									// pass, and files already written stay in place.
									case FileRequestResult.Updated:
										// All is good...
										break;
									case FileRequestResult.Error:
										// Something bad happened...
										this.RaiseDownloadProgressChanged( PatchDownloadProgressChangeType.Error );
										this.RaisePatchFailed( );

										return PatchResult.UpdateFailed;
									default:
										// Something REALLY bad happened...
										Debug.Assert( false );
										this.RaiseDownloadProgressChanged( PatchDownloadProgressChangeType.Error );
										this.RaisePatchFailed( );

										return PatchResult.UpdateFailed;
								}

								// Progress advances by the sizes listed in the data file, not by
								// the bytes actually received.
								this.CompleteFile( item.File );
							}

							this.RaisePatchSucceeded( );
							return PatchResult.UpdateSucceeded;
						}
					}
					else
					{
						// The data file request returned Error.
						this.RaisePatchDataLoadFailed( );
					}
				}
				else
				{
					// The finally above never ran on this path, so the temporary file is removed
					// here.
					File.Delete( tempFile );
					this.RaisePatchDataLoadFailed( );
				}

				// Reached after a data file request error, a version file that was not retrieved,
				// or a cancelled check.
				this.RaisePatchFailed( );
				return PatchResult.UpdateFailed;
			}

			private void CompleteFile( PatcherFile file )
			{
				// Sets the file counter to its total so FileCompleted shows 100 percent for that
				// file, for example after the last Update stopped at 48000 of 50000.
				mProgressBytesFile.Current = mProgressBytesFile.Total;
				mProgressBytesPatch.Current += file.FileSizeCompressed;
				mProgressBytesPatchD.Current += file.FileSize;
				mProgressFilesPatch.Current++;

				this.RaiseDownloadProgressChanged( PatchDownloadProgressChangeType.FileCompleted );
			}

			private void OnFileProgressChanged( object sender, FileRequestProgressChangedEventArgs e )
			{
				mProgressBytesFile.Current = e.BytesDownloaded;
				// The request's own total replaces the compressed size preset before the download.
				mProgressBytesFile.Total = e.BytesTotal;

				this.RaiseDownloadProgressChanged( PatchDownloadProgressChangeType.Update );
			}

			private void RaiseCheckProgressChanged()
			{
				if ( this.PatchManager.CheckProgressChanged != null )
					this.PatchManager.CheckProgressChanged( this.PatchManager, new PatchCheckProgressChangedEventArgs( mProgressCheck, mCurrentFile ) );
			}

			private void RaiseDownloadProgressChanged( PatchDownloadProgressChangeType changeType )
			{
				if ( this.PatchManager.DownloadProgressChanged != null )
					this.PatchManager.DownloadProgressChanged( this.PatchManager, new PatchDownloadProgressChangedEventArgs( mProgressBytesFile, mProgressBytesPatch, mProgressBytesPatchD, mProgressFilesPatch, mCurrentFile, changeType ) );
			}

			private void RaisePatchDataLoadFailed()
			{
				if ( this.PatchManager.PatchDataLoadFailed != null )
					this.PatchManager.PatchDataLoadFailed( this.PatchManager, EventArgs.Empty );
			}

			private void RaisePatchDataLoadSucceeded()
			{
				if ( this.PatchManager.PatchDataLoadSucceeded != null )
					this.PatchManager.PatchDataLoadSucceeded( this.PatchManager, EventArgs.Empty );
			}

			private void RaisePatchFailed()
			{
				if ( this.PatchManager.PatchFailed != null )
					this.PatchManager.PatchFailed( this.PatchManager, EventArgs.Empty );
			}

			private void RaisePatchSucceeded()
			{
				if ( this.PatchManager.PatchSucceeded != null )
					this.PatchManager.PatchSucceeded( this.PatchManager, EventArgs.Empty );
			}

			private FileRequest CreateRequest()
			{
				// Generate a new FileRequest based on user information
				FileRequest ret = new FileRequest( );
				// Attached to every request, so failures of the version, data and content requests
				// all reach FileRequestFailed.
				ret.FileRequestFailed += new FileRequestFailedEventHandler( this.HandleRequestFailed );
				ret.RepairMode = this.PatchManager.RepairMode;

				this.UpdateRequest( ret );

				return ret;
			}

			private FileRequest CreateRequestForFile( PatcherFile file, string localDirectory, string remoteDirectory )
			{
				// Generate a new FileRequest based on the patch info
				FileRequest ret = this.CreateRequest( );
				ret.FileSize = file.FileSize;
				ret.FileSizeCompressed = file.FileSizeCompressed;
				ret.LastModifiedTimeUtc = file.LastModifiedTimeUtc;
				ret.Sha512 = file.ExpectedHash;

				ret.SetLocalFile( localDirectory, file.LocalFile );
				ret.SetRemoteFile( remoteDirectory, file.RemoteFile );

				return ret;
			}

			private void UpdateRequest( FileRequest request )
			{
				request.Username = this.PatchManager.Username;
				request.Password = this.PatchManager.Password;
			}

			private void HandleRequestFailed( object sender, FileRequestFailedEventArgs e )
			{
				// A sender that is not a FileRequest gives null, and then the event is only
				// forwarded.
				FileRequest request = sender as FileRequest;

				// Only bubble the event up
				if ( this.PatchManager.FileRequestFailed != null )
					this.PatchManager.FileRequestFailed( this.PatchManager, e );

				// Runs after subscribers, so a handler that changes Username or Password on the
				// manager gives this request the new credentials for its next attempt.
				if ( request != null )
				{
					// Request a new login attempt
					this.UpdateRequest( request );
				}
			}

			// Properties
			private PatchManager PatchManager
			{
				get
				{
					return mManager;
				}
			}

			// Variables
			private PatchManager mManager;
			/// <summary>
			/// Starts empty, not null, because the progress event args reject null names.
			/// </summary>
			private string mCurrentFile = string.Empty;
			/// <summary>
			/// These are structs, so the ++ and += above change the fields in place, while each
			/// event receives copies.
			/// </summary>
			private PatchProgress mProgressCheck = new PatchProgress( );
			private PatchProgress mProgressBytesFile = new PatchProgress( );
			private PatchProgress mProgressBytesPatch = new PatchProgress( );
			private PatchProgress mProgressBytesPatchD = new PatchProgress( );
			private PatchProgress mProgressFilesPatch = new PatchProgress( );

			/// <summary>
			/// Pairs an entry with the request built during the check, so the download reuses it
			/// with the same size, time and hash.
			/// </summary>
			private sealed class PatchItem
			{
				public PatcherFile File;
				public FileRequest Request;
			}
		}
	}
}

using System;
using System.Windows.Forms;
using System.Threading;


namespace ColobotDatFilePackerUnpackerApp
{
	/// <summary>
	/// Defines the basic functions and interface for very specialised Worker Threads
	/// ( e.g. ExtractionWorker and StoreWorker ) 
	/// </summary>
	public abstract class DatWorker : IDisposable
	{
		/// <summary>
		/// Set by Abort() and by Run() on failure. It is never reset, so an Abort() before Start()
		/// stops the run after its first record.
		/// </summary>
		protected Thread mThread;
		protected bool mAbort = false;
		protected bool mRunning = false;
		
		// file to be created
		protected string mDatFile;
		// folder to extract into / take content from
		protected string mDatFolder;
		// List of Records
		protected DatRecord[] mDatRecords;
		// Number of Records in Archive
		protected int mRecordCount = 0;


		/// <summary>
		/// The thread is created in the constructor but not started, so Join() on it can be used
		/// from the moment the worker exists.
		/// </summary>
		public Thread Thread
		{
			get{ return mThread; }
		}

		public bool IsRunning
		{
			get{ return mRunning; }
		}

		public DatWorker( string aDatFile, string aDatFolder )
		{
			// Save params
			mDatFile = aDatFile;
			mDatFolder = aDatFolder;

			// Create thread, Start() runs it once the caller has subscribed to the events
			mThread = new System.Threading.Thread( new ThreadStart( StartRun ) );
		}

		/// <summary>
		/// Starts the worker thread, to be called after subscribing to the events
		/// </summary>
		public void Start()
		{
			// Thread.Start may only be called once, so each worker performs a single run.
			mThread.Start();
		}

		/// <summary>
		/// Prepares important stuff, calls Run() and cares for cleanup afterward
		/// </summary>
		protected virtual void StartRun()
		{
			// Any exception from Run() is caught here and only sets mAbort, so the final status
			// reads "Task ABORTED!" and WorkDone still fires.
			mRunning = true;
			try
			{
				Run();
			}
			catch( Exception e )
			{
				mAbort = true;
				this.OnStatusChange( string.Format( "An Exception Occurred:\r\n{0}", e.Message ) );
				ShowError( e.Message, "An Exception Occurred " );
			}
			// Cleared before WorkDone, so its handlers already see IsRunning as false.
			mRunning = false;
			
			this.OnWorkDone();
			
			if( !mAbort )
				this.OnStatusChange( string.Format( "Task Completed Successfuly - Processed {0} Records.", mRecordCount ) );	
			else
				this.OnStatusChange( "Task ABORTED!" );
		}

		/// <summary>
		/// Actual work run by the thread, should be overwritten by
		/// sub classes to implement the behavior of the working thread
		/// </summary>
		protected abstract void Run();

		/// <summary>
		/// Aborts the Running thread
		/// </summary>
		public void Abort()
		{
			// Only a flag: the workers check it after each finished record, so the current record
			// is always completed first.
			mAbort = true;
		}

		#region Callback Events

		/// <summary>
		/// Every event is raised on the worker thread, not on the thread that created the worker.
		/// </summary>
		public delegate void WorkerEventHandler( DatWorker aDatWorker, Object aPayload );

		public event WorkerEventHandler WorkDone;

		/// <summary>
		/// Reports 100 even after an abort, so a progress bar always ends full.
		/// </summary>
		protected virtual void OnWorkDone()
		{
			OnProgressMilestone( 100 );
			if( WorkDone != null )	
				WorkDone( this, null );
		}

		public event WorkerEventHandler ProgressMilestone;
		protected virtual void OnProgressMilestone( int aProgress )
		{
			// Clamped to 0..100, because a ratio computed from rounded sizes could fall outside
			// that range.
			if( aProgress < 0 )		aProgress = 0;
			if( aProgress > 100 )	aProgress = 100;
			if( ProgressMilestone != null )
				ProgressMilestone( this, aProgress );
		}

		public event WorkerEventHandler StatusChange;
		protected virtual void OnStatusChange( string aStatus )
		{
			if( StatusChange != null )
				StatusChange( this, aStatus );
		}

		#endregion

		#region Utility functions

		/// <summary>
		/// Shows a modal box from the worker thread, which blocks the run until it is closed.
		/// </summary>
		protected void ShowError( string aError, string aTitle )
		{
			MessageBox.Show( aError, aTitle, MessageBoxButtons.OK, MessageBoxIcon.Error );
		}

		protected bool AskYesNo( string aQuestion, string aTitle )
		{
			DialogResult result = MessageBox.Show( aQuestion, aTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question );
			return result == DialogResult.Yes;
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Disposes the records that Run() allocated; before any run mDatRecords is null and this
		/// does nothing.
		/// </summary>
		public void Dispose()
		{
			if( mDatRecords != null )
			{
				for( int i = 0; i < mDatRecords.Length; i++ )
				{
					mDatRecords[i].Dispose();
					mDatRecords[i] = null;
				}
				mDatRecords = null;
			}
		}

		#endregion
	}
}

/*============================================================================*/
/*============================================================================*/
/*  Module        :  Xml Diagnostic Logging facility                          */
/*                   for spooled tracing to Microsoft Log Explorer            */
/*                   document files - v1.15                                   */
/*                                                                            */
/*  Sub Modules   :  XmlDiagnosticLogger.cs                                   */
/*                                                                            */
/*                                                                            */
/*      C# diagnostics logging module for data collection used to             */
/*  accumulate trace data to an in-memory logstore which is retrievable       */
/*  as an XmlDocument per runtime module session or per build(run)of the      */
/*  module.                                                                   */
/*============================================================================*/
/*============================================================================*/
using System;
using System.IO;
using System.Security;
using System.Text;

using System.Data;

namespace FENRILIA.Dev.Tools.BaseUtilitiesModule
{

	internal class XmlDiagnosticLogger
	{
    
		/// <summary>
		/// Clears any earlier tables so that the log table is always Tables[0], which
		/// AddTraceStorageRow relies on. It then builds the seven-column "tracelogs" table and
		/// writes the whole dataset, with its schema, to _FilePath. That write replaces any
		/// existing file and leaves it ending with the dataset's closing tag, which
		/// OutputTraceStorageRowToFile needs. The write result is ignored here, so a bad path only
		/// shows up later as failed appends.
		/// </summary>
		void SetupTraceStorage()
		{
			if (_TraceStorage.Tables.Count > 0)
			{
				 _TraceStorage.Tables.Clear();
			}
			// create debug log table
			DataTable logTable = new DataTable("tracelogs");
			
			// add trace log table columns
			logTable.Columns.Add("id",                System.Type.GetType("System.Int32"));
			logTable.Columns.Add("timestamp",         System.Type.GetType("System.String"));
			logTable.Columns.Add("module",            System.Type.GetType("System.String"));
			logTable.Columns.Add("stackentry",        System.Type.GetType("System.String"));
			logTable.Columns.Add("tracelevel",        System.Type.GetType("System.String"));
			logTable.Columns.Add("tracedata",         System.Type.GetType("System.String"));
			logTable.Columns.Add("publicvisible",     System.Type.GetType("System.Boolean"));
			
			// set 'id' as auto-incrementing primary key
			logTable.Columns["id"].AllowDBNull            = false;
			// Ids start at 1 and step by 1. They are assigned when NewRow is called, so
			// AddTraceStorageRow can read the id before writing the file entry.
			logTable.Columns["id"].AutoIncrement          = true;
			logTable.Columns["id"].AutoIncrementSeed      = 1;
			logTable.Columns["id"].AutoIncrementStep      = 1;
		
			// add to trace storage dataset
			_TraceStorage.Tables.Add(logTable);

			OutputToFile(_FilePath);

		}

		/// <summary>
		/// Adds one row to the in-memory table and appends the same entry as XML to the log file.
		/// Returns the file write's result, and returns false on any exception. The row is created
		/// and added under two separate locks, with the field setting done in between outside any
		/// lock.
		/// </summary>
		private bool AddTraceStorageRow
		(
			 string module, 
			 string stackentry, 
			 int    tracelevel,
			 string tracedata,
			 bool   publicvisible
		)
		{
			try
			{
				DataRow newRow;
				lock(this)
				{
		  		     newRow = _TraceStorage.Tables[0].NewRow();
		        }

				DateTime       dt = System.DateTime.Now;
				// Uses local time with milliseconds, in the day-month-year order of the format
				// string.
				string timestamp = dt.ToString("dd-MM-yyyy HH:mm:ss.fff");
			
				newRow["timestamp"]             = timestamp;
				newRow["module"]                = module;
				newRow["stackentry"]            = stackentry;
				// The level is stored as text to match the string column; the Boolean column
				// converts the "True"/"False" string back to a bool.
				newRow["tracelevel"]            = tracelevel.ToString();
				newRow["tracedata"]             = tracedata;
				newRow["publicvisible"]         = publicvisible.ToString();
				lock(this)
				{
				  _TraceStorage.Tables[0].Rows.Add(newRow);
				}

				// Only module, stackentry and tracedata go through SecurityElement.Escape. The id,
				// timestamp and level contain no XML special characters.
				string logentry = "  <tracelogs>\r\n";
				logentry       += "    <id>" + ((int)(newRow["id"])).ToString()    + "</id>\r\n";
				logentry       += "    <timestamp>" + timestamp                    + "</timestamp>\r\n";
				logentry       += "    <module>" + SecurityElement.Escape(module)  + "</module>\r\n";
				logentry       += "    <stackentry>" + SecurityElement.Escape(stackentry) + "</stackentry>\r\n";
				logentry       += "    <tracelevel>" + tracelevel.ToString()       + "</tracelevel>\r\n";
				logentry       += "    <tracedata>" + SecurityElement.Escape(tracedata) + "</tracedata>\r\n";
				// Written lowercase in the file, unlike bool.ToString(), which gives "True" or
				// "False".
				logentry       += "    <publicvisible>" + ((publicvisible) ? "true" : "false") + "</publicvisible>\r\n";
				logentry       += "  </tracelogs>\r\n";
   
				return OutputTraceStorageRowToFile(logentry);
			}
			catch(Exception)
			{
				return false;
			}

		}

		/// rewind and overwrite the TraceStorage xml row preceding the end tag
		/// necessary since we're storing in the diskfile instead of a stream
		private bool OutputTraceStorageRowToFile(string logentry)
		{
			// DataSetName is fixed when the dataset is created in the constructor. Setting Name
			// later does not change this tag.
			string      logendingtag   = "</" + _TraceStorage.DataSetName + ">";

			FileStream  filestm  = null;

			try
			{
				// UTF-8, as the dataset writes the file; the seek back uses the tag's byte length.
				Byte[] endingtag    = Encoding.UTF8.GetBytes(logendingtag);
				Byte[] newlogentry  = Encoding.UTF8.GetBytes(logentry);

				lock(this)
				{
					// FileMode.Open throws if the file does not exist, so the append fails and
					// returns false.
					filestm = new FileStream(_FilePath,FileMode.Open,FileAccess.Write);
					// The file must already end with the dataset's closing tag; seeking back by its
					// byte length overwrites that tag, so each entry lands inside the root and the
					// tag is rewritten after it. If the file holds anything after the tag, the
					// entry lands in the wrong place.
					filestm.Seek((filestm.Length - endingtag.Length),SeekOrigin.Begin);
					filestm.Write(newlogentry,0,newlogentry.Length);
					filestm.Write(endingtag,0,endingtag.Length);
					filestm.Close();
				}
				filestm = null;
				return true;
			}
			catch(Exception)
			{
				lock(this)
				{
					// Closes a stream left open when Seek or Write threw.
					if (filestm != null)
					{
						filestm.Close();
					}
				}
				filestm = null;
				return false;
			}
		}

		/// <summary>
		/// Rewrites the whole file from the dataset with its inline schema, replacing earlier
		/// content.
		/// </summary>
		private bool OutputToFile(string pathToFile)
		{
			try
			{
				lock(this)
				{
				       _TraceStorage.WriteXml(pathToFile, XmlWriteMode.WriteSchema);
				}
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Reads into the existing dataset without clearing it first, inferring any table or column
		/// the file has that the dataset lacks.
		/// </summary>
		private bool InputFromFile(string pathToFile)
		{
			try
			{
				lock(this)
				{
				       _TraceStorage.ReadXml(pathToFile, XmlReadMode.InferSchema);
				}
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Starts with empty module and stack entry, level 0 and not public. Setting up storage
		/// immediately overwrites the file at filePath.
		/// </summary>
		public XmlDiagnosticLogger(string name,string filePath)
		{
		    _Name           = name;
			_FilePath       = filePath;
			_ModuleName     = "";
			_StackEntry     = "";
			_TraceLevel     = 0;
			_PublicVisible  = false;
			
			// setup in-memory trace storage
			_TraceStorage   = new DataSet(Name);	
			SetupTraceStorage();
		}

		public XmlDiagnosticLogger
		(
			string name,
			string filePath,
			string modulename, 
			string stackentry, 
			int tracelevel, 
			bool publicvisible
		)
		{
			_Name           = name;
			_FilePath       = filePath;
			_ModuleName     = modulename;
			_StackEntry     = stackentry;
			_TraceLevel     = tracelevel;
			_PublicVisible  = publicvisible;
			
			// setup in-memory trace storage
			_TraceStorage   = new DataSet(Name);	
			SetupTraceStorage();
		}

		/// <summary>
		/// Releases the dataset when the logger is finalized.
		/// </summary>
		~XmlDiagnosticLogger()
		{
			if (_TraceStorage != null)
			{
				_TraceStorage.Dispose();
			}
		}

		/// <summary>
		/// A null or empty argument falls back to the current log path. The result is false only if
		/// both are empty, or if the read fails.
		/// </summary>
		public virtual bool ReadFromXmlFile(string xmlFile)
		{
			string inputPath = xmlFile;
			if (inputPath == null || inputPath == String.Empty)
			{
			   inputPath = _FilePath;
			}
			if (inputPath == null || inputPath == String.Empty)
			{
				return false;
			}
			bool ret = InputFromFile(inputPath);
			// The log path switches to the file just read even when the read failed, so later
			// appends go to that file.
			if (_FilePath != inputPath)
			{
				lock(this)
				{
			 	   _FilePath = inputPath;
				}
			}
			return ret;
		}

		/// <summary>
		/// Falls back to the current path in the same way as ReadFromXmlFile. A successful write
		/// leaves a file ending in the closing tag, so appends can continue into it.
		/// </summary>
		public virtual bool WriteToXmlFile(string xmlFile)
		{
			string outputPath = xmlFile;
			if (outputPath == null || outputPath == String.Empty)
			{
			   outputPath = _FilePath;
			}
			if (outputPath == null || outputPath == String.Empty)
			{
				return false;
			}
			bool ret = OutputToFile(outputPath);
			// The log path is switched even when the write failed.
			if (_FilePath != outputPath)
			{
				lock(this)
				{
			 	   _FilePath = outputPath;
				}
			}
			return ret;
		}

		public string Name
		{
			get
			{
				return _Name;
			}

			set
			{
				_Name = value;
			}
		}

		public string ModuleName
		{
			get
			{
				return _ModuleName;
			}
			set
			{
				lock(this)
				{
				   _ModuleName = value;
				}
			}
		}

		public string StackEntry
		{
			get
			{
				return _StackEntry;
			}
			set
			{
				lock(this)
				{
				   _StackEntry = value;
				}
			}
		}

		public int TraceLevel
		{
			get
			{
				return _TraceLevel;
			}
			set
			{
				lock(this)
				{
				   _TraceLevel = value;
				}
			}
		}

		public bool PublicVisible
		{
			get
			{
				return _PublicVisible;
			}
			set
			{
				lock(this)
				{
				   _PublicVisible = value;
				}
			}
		}

		public string LogPath
		{
			get
			{
			   return _FilePath;
			}
			// Setting the path writes nothing. Appends only succeed once that file exists and ends
			// with the dataset's closing tag, for example after WriteToXmlFile.
			set
			{
				lock(this)
				{
				   _FilePath = value;
				}
			}
		}

		/// <summary>
		/// Returns "" when there is no table. Otherwise it returns the dataset's XML without the
		/// schema.
		/// </summary>
		public string GetXml
		{
			get
			{
				if (_TraceStorage == null || _TraceStorage.Tables.Count < 1)
				{
					return "";
				}
				lock(this)
				{
					return _TraceStorage.GetXml();
				}
			}
		}

		/// <summary>
		/// The success flag from AddTraceStorageRow is discarded, so callers cannot see a failed
		/// file append.
		/// </summary>
		public virtual void Write
		(
			string module, 
			string stackentry, 
			int    tracelevel,
			string tracedata,
			bool   publicvisible
		)
		{
			AddTraceStorageRow(module, stackentry, tracelevel, tracedata, publicvisible);
		}

		public virtual void WriteIf
		(
			bool   condition,
			string module, 
			string stackentry, 
			int    tracelevel,
			string tracedata,
			bool   publicvisible
		)
		{
			// The arguments are still evaluated by the caller even when condition is false.
			if (condition)
			{
			    AddTraceStorageRow(module, stackentry, tracelevel, tracedata, publicvisible);
			}
		}

		/// <summary>
		/// Builds a name from the main module name and the current local time. Dots replace colons
		/// in the time because colons are not allowed in Windows file names. For example,
		/// "Tool.exe" gives "Tool " followed by the time and ".log.xml".
		/// </summary>
		internal static string GenerateLogFileName()
		{
			System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
			DateTime dt             = DateTime.Now;
			string   moduleName     = process.MainModule.ModuleName;
			string   timeStamp      = dt.ToString("dd-MM-yyyy HH.mm.ss");
   
			// The last four characters are removed whenever ".exe" or ".dll" occurs anywhere in
			// the name, not only at its end.
			if( -1 != moduleName.IndexOf(".exe")
				|| -1 != moduleName.IndexOf(".dll") )
			{
				moduleName = moduleName.Remove(moduleName.Length - 4, 4 );
			}
   
			return string.Format("{0} {1}.log.xml", moduleName, timeStamp);   
		}

		/// <summary>
		/// Places the file in a folder next to the executable, named after it. For example,
		/// "dir/Tool.exe" gives "dir/Tool.Logfiles/" followed by fileName.
		/// </summary>
		internal static string GenerateLogFilePath( string fileName )
		{
			System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
			string filePath = process.MainModule.FileName;
   
			if( -1 != filePath.IndexOf(".exe")
				|| -1 != filePath.IndexOf(".dll") )
			{
				filePath = filePath.Remove( filePath.Length - 4, 4 );
			}
         
			filePath += ".Logfiles" + Path.DirectorySeparatorChar;
			if (!Directory.Exists(filePath))
			{
			   try
			   {
				   Directory.CreateDirectory(filePath);
			   }
			   catch(Exception)
			   {
				   // If the folder cannot be created, the bare file name is returned, which
				   // resolves against the current directory.
				   return fileName;
			   }
			}

			return filePath + fileName; 
		}

		string _Name;
		string _FilePath;
		string _ModuleName;
		string _StackEntry;
		int    _TraceLevel;
		bool   _PublicVisible;
		/// <summary>
		/// A single dataset named after the logger. It holds only the tracelogs table once
		/// SetupTraceStorage has run.
		/// </summary>
		DataSet _TraceStorage;

	} // class XmlDiagnosticLogger

} // ns FENRILIA.Dev.Tools.BaseUtilitiesModule

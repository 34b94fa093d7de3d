/*
 * Obtains the sid document for one control application and passes it to the session, which builds
 * parameters from it. Retrieve first tries the cache file named after the application ID and
 * parses it. If there is no such file or parsing it fails, Retrieve writes a small prefix to a
 * file and starts a chain of asynchronous requests: get a handle, read the size, then read
 * segments until that many bytes have arrived. Each callback sends the next request, and all of
 * them share the handle, size, offset and open file stream held in the fields. On any error it
 * reports the problem and calls Failed on the session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Obtanix.Sid;
using Obtanix.Utility;
using WinPanel.ViewModels;

namespace WinPanel
{
  public class Sid
  {
    public static readonly String DOT_EXT = ".sid";

    /// <summary>
    /// Creates the folder whenever it is missing, so every caller can write into the returned path
    /// straight away.
    /// </summary>
    public static String CacheDirectory
    {
      get
      {
        String cacheDirectory = Path.Combine(Platform.WinPanelProgramDataDirectory, "sidCache");
        if (!Directory.Exists(cacheDirectory))
          Directory.CreateDirectory(cacheDirectory);

        return cacheDirectory;
      }
    }

    /// <summary>
    /// Matches names made of an application name, a space, a YYYY-MM-DD date, a space, an HH.MM.SS
    /// time, a dot and an extension; the appname group is used to build the purge pattern.
    /// </summary>
    private static readonly Regex SidFileRegEx = new Regex(@"(?<appname>.+)[ ]20\d{2}-[01]\d-[0123]\d[ ][012]\d[.][012345]\d[.][012345]\d[.].+");
    /// <summary>
    /// Written as 8 little-endian bytes at the start of each downloaded file, followed by Version
    /// as 2 bytes, ahead of the data read from the control.
    /// </summary>
    private const UInt64 GZipXmlSid = 14004345274117732886UL;
    private const UInt16 Version = 1;

    private readonly Session _session;
    private readonly String _applicationID;
    private String? _fileName;
    private Stream? _fileStream;
    private SlUInt32? _sidHandle;

    public String? FileName
    {
      get { return _fileName; }
    }

    /// <summary>
    /// Total byte count the control reported for the sid; the download ends once _nextIndex reaches
    /// it.
    /// </summary>
    private Int32 _size = 0;
    /// <summary>
    /// Bytes received so far, which is also the offset for the next ReadBytes request.
    /// </summary>
    private UInt32 _nextIndex = 0;

    public Sid(Session session, String applicationID)
    {
      _session = session;
      _applicationID = applicationID;
    }

    /// <summary>
    /// Errors while closing are ignored, so this can run after the stream is already closed or
    /// after a failed download.
    /// </summary>
    public void Dispose()
    {
      try
      {
        if (_fileStream != null)
          _fileStream.Close();
      }
      catch
      {}
    }

    public void Retrieve()
    {
      // Without an application ID there is no cache name, so the code skips straight to
      // downloading into a temporary file.
      if (_applicationID != null)
      {
        try
        {
          _fileName = Path.Combine(CacheDirectory, _applicationID + DOT_EXT);
        }
        catch (Exception e)
        {
          Trace.WriteLine("CacheDirectory exception:\n" + e.Message, $"{this}");
        }

        // If building the name threw, _fileName is still null and File.Exists returns false, so
        // the download path is taken.
        if (File.Exists(_fileName))
        {
          try
          {
            Trace.WriteLine("Getting Sid from cache...", $"{this}");
            ParseSidFile();
            // On success nothing is downloaded; on failure control falls through and the download
            // overwrites the same cache path.
            return;
          }
          catch (Exception e)
          {
            Trace.WriteLine("Getting Sid from cache failed:\n" + e.Message, $"{this}");
          }
        }
      }

      Trace.WriteLine("Getting Sid from control...", $"{this}");
      
      if (_fileName == null)
        _fileName = Path.GetTempFileName();

      try
      {
        // Create truncates, so a longer stale file keeps no trailing bytes past what is written
        // now.
        _fileStream = File.Create(_fileName);

        _fileStream.Write(EndianConversions.HostToLittleEndian(BitConverter.GetBytes(GZipXmlSid)));
        _fileStream.Write(EndianConversions.HostToLittleEndian(BitConverter.GetBytes(Version)));
      }
      catch (Exception e)
      {
        MainWindowViewModel.ReportMessage("Exception caching sid-file:\n" + e.Message, Message.Category.Error, $"{this}");
        _session.Failed();
        return;
      }

      // Starts the callback chain SidHandleReceived, then SidSizeReceived, then
      // SidSegmentReceived; Retrieve returns before any reply arrives.
      _session.Send(new Request.GetSidHandle(new Request.FinishedDelegate(SidHandleReceived)));
    }

    private void SidHandleReceived(Request request)
    {
      if (!request.HasFailed)
      {
        try
        {
          _sidHandle = new SlUInt32(request.ReplyStream);
          // A read of length zero at offset zero is used only to get the size, which
          // SidSizeReceived reads from the reply.
          _session.Send(new Request.ReadBytes(_sidHandle, SlUInt32.ZERO, SlUInt32.ZERO, new Request.FinishedDelegate(SidSizeReceived)));
        }
        catch (Exception e)
        {
          MainWindowViewModel.ReportMessage("SidHandleReceived exception:\n" + e.Message, Message.Category.Error, $"{this}");
          _session.Failed();
        }
      }
      else
      {
        MainWindowViewModel.ReportMessage("Get Sid Handle failed (" + request.Result + ")", Message.Category.Error, $"{this}");
        _session.Failed();
      }
    }

    private void SidSizeReceived(Request request)
    {
      if (!request.HasFailed)
      {
        try
        {
          Stream replyStream = request.ReplyStream;

          _size = (Int32)new SlUInt32(replyStream).UIntValue;

          if (_sidHandle == null)
            throw new Exception("sid handle is null");

          // The progress range is the byte count, matching the SetProgress calls made with
          // _nextIndex per segment.
          _session.StartProgressPhase(_size, 50);
          _session.Send(new Request.ReadBytes(_sidHandle, SlUInt32.ZERO, SlUInt32.MAX, new Request.FinishedDelegate(SidSegmentReceived)));
        }
        catch (Exception e)
        {
          MainWindowViewModel.ReportMessage("SidSizeReceived exception:\n" + e.Message, Message.Category.Error, $"{this}");
          _session.Failed();
        }
      }
      else
      {
        MainWindowViewModel.ReportMessage("Get Sid Size failed (" + request.Result + ")", Message.Category.Error, $"{this}");
        _session.Failed();
      }
    }

    private void SidSegmentReceived(Request request)
    {
      if (!request.HasFailed)
      {
        try
        {
          Stream replyStream = request.ReplyStream;

          // Copies whatever remains of the reply stream from its current position, so segment size
          // is set by the control and not by this code.
          Int32 count = (Int32)(replyStream.Length - replyStream.Position);
          Byte[] segment = new Byte[count];

          replyStream.Read(segment, 0, count);

          if (_fileStream != null)
            _fileStream.Write(segment, 0, count);

          // For example, with _size 10000 and replies of 4096, 4096 and 1808 bytes, _nextIndex
          // goes 4096, 8192, 10000, and only the third reply closes the file and parses it.
          _nextIndex += (UInt32)count;

          _session.SetProgress((Int32)_nextIndex);

          // verify end-of-file
          if (_nextIndex >= _size)
          {
            if (_fileStream != null)
              _fileStream.Close();

            ParseControlSidFile();
          }
          else
          {
            if (_sidHandle == null)
              throw new Exception("Sid Handle is null");

            // Asks for the rest starting at _nextIndex; the callback re-enters this method until
            // the size is reached.
            _session.Send(new Request.ReadBytes(_sidHandle, new SlUInt32(_nextIndex), SlUInt32.MAX, new Request.FinishedDelegate(SidSegmentReceived)));
          }
        }
        catch (Exception e)
        {
          MainWindowViewModel.ReportMessage("SidSegmentReceived exception:\n" + e.Message, Message.Category.Error, $"{this}");
          _session.Failed();
        }
      }
      else
      {
        MainWindowViewModel.ReportMessage("Get Sid Segment failed (" + request.Result + ")", Message.Category.Error, $"{this}");
        _session.Failed();
      }
    }

    /// <summary>
    /// Deletes other cached sid files of the same application, keeping only the current _fileName;
    /// all IO errors are swallowed.
    /// </summary>
    private void PurgeSidFiles()
    {
      if (_fileName == null)
        return;

      if (!SidFileRegEx.IsMatch(_fileName))
        return; // name patterns doesn't match application

      try
      {
        // get file pattern that matches all sid-files of the application
        String applicationPattern = SidFileRegEx.Replace(FilePath.LocalFileName(_fileName), "${appname}*" + DOT_EXT);
        
        // For a local name such as "Name" followed by the date-time part and ".sid", the
        // replacement turns the whole match into the search pattern "Name*.sid".
        String[] matchingPaths = Directory.GetFiles(CacheDirectory, applicationPattern);

        foreach (String path in matchingPaths)
        {
          try
          {
            if (path != _fileName)
              File.Delete(path);
          }
          catch {}
        }
      }
      catch {}
    }

    /// <summary>
    /// Loads the file into memory first, so the file handle is released before parsing and before a
    /// possible rename. The whole file, prefix included, goes to SidDocument.
    /// </summary>
    private void ParseSidFile()
    {
      if (_fileName == null)
        throw new Exception("Unexpected null-file name for sid");

      using (MemoryStream stream = new MemoryStream())
      {
        using (FileStream file = new FileStream(_fileName, FileMode.Open, FileAccess.Read))
        {
          file.CopyTo(stream);
          file.Flush();
        }

        stream.Position = 0;

        SidDocument sidDocument = new SidDocument(stream);

        // A cached file that belongs to another application is renamed with ".failed" so the next
        // Retrieve won't find it, then the throw sends Retrieve to the download path.
        if (_applicationID != null && sidDocument.Identifier.AsFilenameWithoutExtension != _applicationID)
        {
          // rename file to discard it
          FilePath.Rename(_fileName, _fileName + ".failed"); 
          throw new Exception($"Sid identifier '{sidDocument.Identifier}' does not match control application identifier '{_applicationID}'");
        }

        _session.CreateParameters(sidDocument);
      }
    }

    /// <summary>
    /// Runs once a download is complete: purges older sid files of the application, then parses the
    /// new file. Failures are reported here because no caller is waiting for them.
    /// </summary>
    private void ParseControlSidFile()
    {
      PurgeSidFiles();

      try
      {
        ParseSidFile();
      }
      catch (Exception e)
      {
        MainWindowViewModel.ReportMessage("Parse Sid File exception:\n" + e.Message, Message.Category.Error, $"{this}");
        _session.Failed();
      }
    }

    /// <summary>
    /// Used as the Trace and report category in every message above.
    /// </summary>
    public override string ToString() => "Sid " + _session.IPAddress;

  }
}

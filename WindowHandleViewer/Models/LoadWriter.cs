/*
 * Saves the viewer's state to a single binary dump and rebuilds it from one. Save writes a header
 * (magic bytes, format version, a descriptive text, two timestamps, the OS version string and a
 * PNG desktop capture), then a window section and a process section. Each entry is first built
 * into its own byte array by the buffer helpers and written behind a UInt32 length prefix. Load
 * reads the same layout in the same order, rebuilds windows recursively, links processes to
 * windows by process id, and changes the view model only once everything has been read. The format
 * has no per-field tags, so both sides must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using WindowHandleViewer.DesktopDrawing;
using WindowHandleViewer.Models.Process;

namespace WindowHandleViewer.Models
{
    public static class LoadWriter
	{
		/// <summary>
		/// Markers and header text use shift_jis. The marker strings are plain ASCII, so their byte
		/// count equals their character count; " &lt;HINF&gt; " is 8 bytes. Names, classes and
		/// paths use UTF-8.
		/// </summary>
		private static Encoding _encShiftJIS = Encoding.GetEncoding("shift_jis");
		private static Encoding _encNormalString = Encoding.UTF8;

		/// <summary>
		/// Load compares these 12 bytes one by one before it reads anything else.
		/// </summary>
		private const string _headerMagicNumber = "A32WINHDLVW ";
		/// <summary>
		/// Load rejects any other value, so any change to the layout needs a new number here.
		/// </summary>
		private const UInt64 _headerFileTypeVersion = 2;

		/// <summary>
		/// Written as a UInt32 tag in front of the image bytes; Save always writes the PNG value.
		/// </summary>
		private static readonly UInt32 _imageTypePng = 1;
		private static readonly UInt32 _imageTypeBitmap = 0;

		/// <summary>
		/// The surrounding spaces are part of the marker bytes that the reader skips by length.
		/// </summary>
		private static readonly String _winHandleSectionStart = " <WINDOWINFOS> ";
		private static readonly String _winHandleSectionEnd = " </WINDOWINFOS> ";
		private static readonly String _processSectionStart = " <PROCESSINFOS> ";
		private static readonly String _processSectionEnd = " </PROCESSINFOS> ";

		private static readonly String _winHandleInfoStart = " <HINF> ";
		private static readonly String _winHandleInfoEnd = " </HINF> ";

		private static readonly String _processInfoStart = " <PINF> ";
		private static readonly String _processInfoEnd = " </PINF> ";

		private static Byte[] _getImageBuffer(DesktopCaptureImage desktopCaptureImage)
		{
			// ToArray copies the whole buffer whatever the position, so the Seek does not change
			// the result.
			MemoryStream memStream = new MemoryStream();
			desktopCaptureImage.OutputToStream(memStream, DesktopCaptureImage.ImageTypePng);
			memStream.Seek(0, SeekOrigin.Begin);

			return memStream.ToArray();
		}

		/// <summary>
		/// Each child is serialized recursively and embedded with its own length prefix, so a
		/// parent's buffer holds its whole subtree.
		/// </summary>
		private static Byte[] _getHandleInfoBuffer(WindowHandleInfo handleInfo)
		{
			var memStream = new MemoryStream();
			var binWriter = new BinaryWriter(memStream);

			binWriter.Write(_encShiftJIS.GetBytes(_winHandleInfoStart));

			var bytArr_name = _encNormalString.GetBytes(handleInfo.Name);
			// Write(byte[]) writes no length of its own, so a UInt32 byte count comes first; the
			// name "ab" becomes 02 00 00 00 followed by two bytes, and an empty name writes only a
			// zero.
			binWriter.Write((UInt32)bytArr_name.Length);
			binWriter.Write(bytArr_name);

			var bytArr_class = _encNormalString.GetBytes(handleInfo.Class);
			binWriter.Write((UInt32)bytArr_class.Length);
			binWriter.Write(bytArr_class);

			binWriter.Write((Int64)handleInfo.Handle);

			// A one-byte flag is always followed by four id bytes, with 0 when there is no id, so
			// the reader can step over the slot either way.
			binWriter.Write(handleInfo.ProcessId.HasValue);
			UInt32 procId = 0;
			if (handleInfo.ProcessId.HasValue) procId = handleInfo.ProcessId.Value;
			binWriter.Write(procId);

			// Four doubles in the order that the reader passes to Rect(x, y, width, height).
			binWriter.Write(handleInfo.Bounds.Left);
			binWriter.Write(handleInfo.Bounds.Top);
			binWriter.Write(handleInfo.Bounds.Width);
			binWriter.Write(handleInfo.Bounds.Height);

			binWriter.Write((UInt32)handleInfo.Children.Count);
			foreach (var child in handleInfo.Children)
			{
				var buffer = _getHandleInfoBuffer(child);
				binWriter.Write((UInt32)buffer.Length);
				binWriter.Write(buffer);
			}

			binWriter.Write(_encShiftJIS.GetBytes(_winHandleInfoEnd));

			binWriter.Flush();
			return memStream.ToArray();
		}

		private static Byte[] _getProcessInfoBuffer(ProcessHandleInfo processInfo)
		{
			var memStream = new MemoryStream();
			var binWriter = new BinaryWriter(memStream);

			binWriter.Write(_encShiftJIS.GetBytes(_processInfoStart));

			var bytArr_name = _encNormalString.GetBytes(processInfo.Name);
			binWriter.Write((UInt32)bytArr_name.Length);
			binWriter.Write(bytArr_name);

			// A null path is written as false plus a zero length and no bytes, keeping the length
			// slot present for the reader.
			binWriter.Write(processInfo.Path != null);
			if (processInfo.Path != null)
			{
				var bytArr_path = _encNormalString.GetBytes(processInfo.Path);
				binWriter.Write((UInt32)bytArr_path.Length);
				binWriter.Write(bytArr_path);
			}
			else
			{
				binWriter.Write((UInt32)0);
			}

			// Widening to Int64 keeps this slot at 8 bytes whatever the pointer size.
			binWriter.Write((Int64)processInfo.Handle);
			binWriter.Write(processInfo.Id);

			binWriter.Write(_encShiftJIS.GetBytes(_processInfoEnd));

			binWriter.Flush();
			return memStream.ToArray();
		}

		/// <summary>
		/// Reads one window record from its own length-bounded slice, so misreads cannot spill into
		/// the next record. Running out of bytes makes the fixed-size reads throw
		/// EndOfStreamException.
		/// </summary>
		private static WindowHandleInfo _createWindowHandleInfo(Byte[] sourceBuffer)
		{
			var memStream = new MemoryStream(sourceBuffer);
			var binReader = new BinaryReader(memStream);
			var handleInfo = new WindowHandleInfo();

			// The start marker is skipped by its byte length without being compared.
			binReader.ReadBytes(_encShiftJIS.GetByteCount(_winHandleInfoStart));

			UInt32 length = binReader.ReadUInt32();
			handleInfo.Name = _encNormalString.GetString(binReader.ReadBytes((Int32)length));

			length = binReader.ReadUInt32();
			handleInfo.Class = _encNormalString.GetString(binReader.ReadBytes((Int32)length));

			handleInfo.Handle = new IntPtr(binReader.ReadInt64());
			if (binReader.ReadBoolean()) handleInfo.ProcessId = binReader.ReadUInt32();
			else
			{
				// Consumes the placeholder id so that the bounds are read from the right offset.
				binReader.ReadUInt32();
				handleInfo.ProcessId = null;
			}

			handleInfo.Bounds = new Rect(binReader.ReadDouble(), binReader.ReadDouble(), binReader.ReadDouble(), binReader.ReadDouble());

			UInt32 childLength = binReader.ReadUInt32();
			for (UInt32 i = 0; i < childLength; i++)
			{
				// Each child slice is parsed recursively, the same way the writer nested it.
				UInt32 childBufferLength = binReader.ReadUInt32();
				var buffer = binReader.ReadBytes((Int32)childBufferLength);
				handleInfo.Children.Add(_createWindowHandleInfo(buffer));
			}

			binReader.ReadBytes(_encShiftJIS.GetByteCount(_winHandleInfoStart));
			return handleInfo;
		}

		private static ProcessHandleInfo _createProcessInfo(Byte[] sourceBuffer, IEnumerable<WindowHandleInfo> windows)
		{
			var memStream = new MemoryStream(sourceBuffer);
			var binReader = new BinaryReader(memStream);

			var procInfo = new ProcessHandleInfo();
			binReader.ReadBytes(_encShiftJIS.GetByteCount(_processInfoStart));

			UInt32 length = binReader.ReadUInt32();
			procInfo.Name = _encNormalString.GetString(binReader.ReadBytes((Int32)length));

			Boolean haspath = binReader.ReadBoolean();
			length = binReader.ReadUInt32();
			if (haspath) procInfo.Path = _encNormalString.GetString(binReader.ReadBytes((Int32)length));
			else
			{
				// Skips any path bytes when the flag is false, so that the handle is read from the
				// right offset.
				if (length > 0) { binReader.ReadBytes((Int32)length); }
				procInfo.Path = null;
			}

			procInfo.Handle = new IntPtr(binReader.ReadInt64());
			procInfo.Id = binReader.ReadUInt32();
			// Only the windows in the collection passed in are searched, not their children;
			// windows with a null ProcessId never match.
			foreach (var item in windows.Where(item => item.ProcessId == procInfo.Id))
			{
				procInfo.Windows.Add(item);
			}

			return procInfo;
		}

		public static void Save(Stream stream, MainWindowViewModel dataContext)
		{
			// The writer is flushed but not disposed, so the stream stays open and belongs to the
			// caller.
			var writer = new BinaryWriter(stream);

			// Header:		マジックナンバー/製作会社/バージョン
			writer.Write(_encShiftJIS.GetBytes(_headerMagicNumber));
			writer.Write(_headerFileTypeVersion);

			// Load skips this text by its length prefix and never checks its content.
			var buffer = _encShiftJIS.GetBytes(" This is dump file of Window Handle Viewer. Please visit our website: http://www.toolmaker.example/. ");
			writer.Write((UInt32)buffer.Length);
			writer.Write(buffer);

			// ToBinary keeps the DateTimeKind, so Load gets the same kind back from FromBinary.
			writer.Write(DateTime.Now.ToBinary());
			writer.Write(dataContext.UpdateDateTime.ToBinary());

			var systemInfo = Environment.OSVersion.VersionString;
			// Gives GetBytes a non-null string.
			if (systemInfo == null) systemInfo = "unknown system";
			var bufferWin = _encNormalString.GetBytes(systemInfo);
			writer.Write((UInt32)bufferWin.Length);
			writer.Write(bufferWin);

			var buffImage = _getImageBuffer(dataContext.GetDesktopImage());
			writer.Write(_imageTypePng);
			writer.Write((UInt64)buffImage.Length);
			writer.Write(buffImage);

			// Window Info:		ウィンドウ情報の順列
			writer.Write(_encShiftJIS.GetBytes(_winHandleSectionStart));

			// The count comes first, then each window as a length-prefixed record from
			// _getHandleInfoBuffer.
			writer.Write((UInt32)dataContext.Binding_Windows.Count);
			foreach (var info in dataContext.Binding_Windows)
			{
				var buffer2 = _getHandleInfoBuffer(info);
				writer.Write((UInt32)buffer2.Length);
				writer.Write(buffer2);
			}

			writer.Write(_encShiftJIS.GetBytes(_winHandleSectionEnd));

			// Process Info:	プロセス情報の順列
			writer.Write(_encShiftJIS.GetBytes(_processSectionStart));

			writer.Write((UInt32)dataContext.Binding_Processes.Count);
			foreach (var info in dataContext.Binding_Processes)
			{
				var buffer2 = _getProcessInfoBuffer(info);
				writer.Write((UInt32)buffer2.Length);
				writer.Write(buffer2);
			}

			writer.Write(_encShiftJIS.GetBytes(_processSectionEnd));

			writer.Flush();
		}

		/// <summary>
		/// Reads from the stream's current position. A wrong magic, version or process start marker
		/// throws NotSupportedException; a truncated stream ends in EndOfStreamException from the
		/// fixed-size reads.
		/// </summary>
		public static void Load(Stream stream, MainWindowViewModel dataContext)
		{
			// Start Reading.
			var reader = new BinaryReader(stream);

			// Header:		マジックナンバー/製作会社/バージョン
			var magicMark = _encShiftJIS.GetBytes(_headerMagicNumber);
			var magicMarkFromFile = reader.ReadBytes(magicMark.Length);
			for (int i = 0; i < magicMark.Length; i++)
			{
				// ReadBytes returns fewer bytes at the end of the stream, so the index check turns
				// a short file into the same error as a mismatch.
				if (i >= magicMarkFromFile.Length || magicMark[i] != magicMarkFromFile[i]) throw new NotSupportedException("指定されたファイルは正しくありません。");
			}

			UInt64 versionNumber = reader.ReadUInt64();
			if (versionNumber != _headerFileTypeVersion) throw new NotSupportedException("指定されたファイルとはバージョンの互換性がありません。");

			UInt32 length = reader.ReadUInt32();
			// Skips the descriptive text written by Save.
			reader.ReadBytes((Int32)length);

			DateTime saveDateTime = DateTime.FromBinary(reader.ReadInt64());
			DateTime updateDateTime = DateTime.FromBinary(reader.ReadInt64());

			UInt32 systemInfoBufferLength = reader.ReadUInt32();
			String systemInfo = _encNormalString.GetString(reader.ReadBytes((Int32)systemInfoBufferLength));

			UInt32 imageType = reader.ReadUInt32();
			UInt64 buffImageLength = reader.ReadUInt64();
			var buffImage = reader.ReadBytes((Int32)buffImageLength);
			var strm = new System.IO.MemoryStream(buffImage);

			// The bytes are always decoded as PNG.
			DesktopCaptureImage desktopImage = DesktopCaptureImage.Create(strm, DesktopCaptureImage.ImageTypePng);

			// Window Info:		ウィンドウ情報の順列
			var winHandlesectionMarkBytes = _encShiftJIS.GetBytes(_winHandleSectionStart);
			// The window section start marker is skipped without being compared.
			reader.ReadBytes(winHandlesectionMarkBytes.Length);

			UInt32 winHandleListCount = reader.ReadUInt32();
			var windows = new WindowHandleInfoCollection();
			for (UInt32 i = 0; i < winHandleListCount; i++)
			{
				uint buffSize = reader.ReadUInt32();
				var buff = reader.ReadBytes((Int32)buffSize);
				windows.Add(_createWindowHandleInfo(buff));
			}

			var winHandlesectionEndMarkBytes = _encShiftJIS.GetBytes(_winHandleSectionEnd);
			reader.ReadBytes(winHandlesectionEndMarkBytes.Length);

			// Process Info:	プロセス情報の順列
			var processes = new List<ProcessHandleInfo>();
			var processSectionStartMarkBytes = _encShiftJIS.GetBytes(_processSectionStart);
			var ProcessSectionStartMarkReaded = reader.ReadBytes(processSectionStartMarkBytes.Length);
			for (int i = 0; i < processSectionStartMarkBytes.Length; i++)
			{
				if (i >= ProcessSectionStartMarkReaded.Length || processSectionStartMarkBytes[i] != ProcessSectionStartMarkReaded[i]) throw new NotSupportedException("指定されたファイルは正しくありません。", new Exception("プロセス情報セクションの開始マークが正しくありません。"));
			}

			UInt32 processListCount = reader.ReadUInt32();
			for (UInt32 j = 0; j < processListCount; j++)
			{
				uint buffSize = reader.ReadUInt32();
				var buff = reader.ReadBytes((Int32)buffSize);
				// Windows are read before processes so that each process can pick out its windows
				// from the finished list.
				processes.Add(_createProcessInfo(buff, windows));
			}

			// ロードがすべて完了したためdataContextを上書きする。
			dataContext.SetDesktopImage(desktopImage);
			// All assignments come after parsing, so an exception anywhere above leaves
			// dataContext unchanged.
			dataContext.Binding_Windows = windows;
			dataContext.Binding_Processes = processes;
			dataContext.UpdateDateTime = updateDateTime;
		}
	}
}

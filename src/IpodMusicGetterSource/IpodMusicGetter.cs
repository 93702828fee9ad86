/*
 * Copies music files out of an iPod's Music folder into a chosen destination, renaming each copy
 * "Artist - Title" with the extension kept, using tags read from the file itself. The user picks
 * the destination and the iPod folder with two dialogs, then GetMusic_Click splits the Music
 * subfolders into two halves and gives each half to its own worker thread. Each thread runs
 * GetFilesAndConvert, which passes every file to ConvertToProperName and counts finished folders
 * in the shared static dsprogress. A timer on the UI thread turns that count into a percentage on
 * the progress bar.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace IpodMusicGetter
{
    public partial class IpodMusicGetter : Form
    {

        FolderBrowserDialog GetDestination;
        Button PickDestination;
        Button GetMusic;
        Button iPodFiles;
        FolderBrowserDialog GetiPod;
        /// <summary>
        /// Count of Music subfolders finished by both worker threads together; stored as a double
        /// so the timer's division gives a fraction, and reset to zero in the constructor and at
        /// the start of every run.
        /// </summary>
        private static double dsprogress;
        ProgressBar progressBar;


        public IpodMusicGetter()
        {
            IpodMusicGetter.dsprogress = 0;
           
            InitializeComponent();

            // The designer sets SynchronizingObject to this form, so ts_Elapsed runs on the UI
            // thread every 10000 ms and may touch progressBar directly.
            ts.Start();
        }

        private void ts_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (sourceDirectories != null)
            {
                // Percentage is truncated to an int, e.g. 3 of 7 folders done gives 3/7*100 =
                // 42.86 and the bar shows 42; it stays unchanged until the first run sets
                // sourceDirectories.
                int value = (int)(dsprogress/sourceDirectories.Length*100);
                progressBar.Value = value;
            }
        }

        /// <summary>
        /// Both paths are set by the dialog handlers below and read by the worker threads while
        /// they copy.
        /// </summary>
        private string folderdestination;
        private string ipodsource;

        private void PickDestination_Click(object sender, EventArgs e)
        {
            GetDestination.ShowDialog();

            folderdestination = GetDestination.SelectedPath;
        }

        private void iPodFiles_Click(object sender, EventArgs e)
        {
            GetiPod.ShowDialog();

            ipodsource = GetiPod.SelectedPath;
        }

        string[] sourceDirectories;
        private void GetMusic_Click(object sender, EventArgs e)
        {
            // Nothing happens until both a destination and an iPod folder have been chosen.
            if (string.IsNullOrEmpty(folderdestination) || string.IsNullOrEmpty(ipodsource))
            {
                return;
            }

            GC.Collect();

            dsprogress = 0;
            // Only the immediate subfolders of Music are processed; files lying directly in Music
            // are not read.
            sourceDirectories = Directory.GetDirectories(Path.Combine(ipodsource, "Music"));

            // The first half gets the rounded-down share, e.g. 7 folders give 3 to items1 (indexes
            // 0 to 2) and 4 to items2 (indexes 3 to 6), so every folder is handled exactly once.
            string[] items1 = new string[sourceDirectories.Length / 2];
            for (int i = 0; i < items1.Length; i++)
            {
                items1[i] = sourceDirectories[i];
            }

            string[] items2 = new string[sourceDirectories.Length - items1.Length];
            for (int i = 0; i < items2.Length; i++)
            {
                items2[i] = sourceDirectories[i + items1.Length];
            }

            // The threads are not joined, so the click handler returns at once and the form stays
            // responsive while the copy runs; progress is only visible through the timer.
            Thread thread1 = new Thread(GetFilesAndConvert);
            thread1.Start(items1);

            Thread thread2 = new Thread(GetFilesAndConvert);
            thread2.Start(items2);
            
        }

        private void GetFilesAndConvert(Object folders)
        {
            foreach (var folder in (string[])folders)
            {
                var files = Directory.GetFiles(folder);
                ConvertToProperName(files);
                // Incremented after a whole folder is done, so progress moves in folder steps, not
                // file steps.
                dsprogress++;
            }
        }
        
        /// <summary>
        /// Chooses a tag reader by file extension, which is checked case-sensitively, and copies
        /// the file to the destination under its cleaned "Artist - Title" name, overwriting any
        /// file already there, so two songs with the same artist and title leave only the later
        /// copy.
        /// </summary>
        private void ConvertToProperName(string[] files)
        {
            foreach (var file in files)
            {
                if (file.EndsWith("m4p"))
                {
                    // Unlike the mp3 branch, these reads are not wrapped in try/catch, so an
                    // exception from ReadTagFromFile or File.Copy ends the worker thread's loop.
                    var tag = ReadTagFromFile(file);
                    File.Copy(file, Path.Combine(folderdestination, ToFileName(tag.Artist + @" - " + tag.Title.Replace("*", "") + ".m4p")), true);
                }
                else if (file.EndsWith("m4a"))
                {
                    var tag = ReadTagFromFile(file);
                    File.Copy(file, Path.Combine(folderdestination, ToFileName(tag.Artist + @" - " + tag.Title.Replace("*", "") + ".m4a")), true);
                }
                else if (file.EndsWith("mp3"))
                {
                    FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
                    // The whole file is read as Windows-1252 text so each byte maps to one char,
                    // which lets tag frame IDs be found with string searches and lets char offsets
                    // equal byte offsets.
                    StreamReader sr = new StreamReader(fs, System.Text.Encoding.GetEncoding(1252));
                    string info = sr.ReadToEnd();
                    // Readers are tried from richest to simplest: ID3v2.3 frames, ID3v2.2 frames,
                    // the extended "TAG+" trailer, then the plain "TAG" trailer. Any exception in
                    // one attempt is swallowed and the next is tried; each success disposes the
                    // streams and moves to the next file with continue.
                    if (info.Contains("TIT2"))
                    {
                        if (info.Contains("TPE2") || info.Contains("TPE1"))
                        {
                            try
                            {
                                var tag = ReadID3v23TagFromInfo(info);
                                File.Copy(file, Path.Combine(folderdestination, ToFileName(tag.Artist + @" - " + tag.Title + ".mp3")), true);
                                sr.Dispose();
                                fs.Dispose();
                                continue;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    if (info.Contains("TP1") && info.Contains("TT2"))
                    {
                        try
                        {
                            var tag = ReadID3v22TagFromInfo(info);
                            File.Copy(file, Path.Combine(folderdestination, ToFileName(tag.Artist + @" - " + tag.Title + ".mp3")), true);
                            sr.Dispose();
                            fs.Dispose();
                            continue;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (info.Contains("TAG+"))
                    {
                        try
                        {
                            var tag = ID3EBytesToID3EStruct(ReadID3EFromFileToByte(file));
                            File.Copy(file, Path.Combine(folderdestination, ToFileName(tag.Artist + @" - " + tag.Title + ".mp3")), true);
                            sr.Dispose();
                            fs.Dispose();
                            continue;
                        }
                        catch (Exception)
                        { 
                        }
                    }
                    if (info.Contains("TAG"))
                    {
                        try
                        {
                            var tag = ID3BytesToID3Struct(ReadID3FromFileToByte(file));
                            File.Copy(file, Path.Combine(folderdestination, ToFileName(tag.Artist + @" - " + tag.Title + ".mp3")), true);
                            sr.Dispose();
                            fs.Dispose();
                            continue;
                        }
                        catch (Exception)
                        { 
                        }
                    }
                    // Reached when every reader failed or no marker was found; such an mp3 is not
                    // copied and nothing is logged for it.
                    sr.Dispose();
                    fs.Dispose();
                }
                else
                {
                    // Files with any other extension are appended to log.txt in the destination
                    // folder instead of being copied.
                    FileStream fs = new FileStream(Path.Combine(folderdestination, "log.txt"), FileMode.Append, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(file + @" is not in a valid format");
                    sw.Dispose();
                    fs.Dispose();
                }
            }
            
        }
        private static string ToFileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Removes, rather than replaces, every character the file system rejects, e.g. "AC/DC
            // - Back: In Black.mp3" becomes "ACDC - Back In Black.mp3".
            return new string(name.Where(c => Array.IndexOf(invalid, c) < 0).ToArray());
        }
        private void LogBytes(string file, string info)
        {
            // The log file name is five characters taken from the end of the path, skipping the
            // last four, e.g. a path ending in "WXYZA.mp3" writes "WXYZA.txt" into the
            // destination.
            FileStream fs = new FileStream(folderdestination + @"\" + file.Substring(file.Length - 9, 5) + ".txt", FileMode.Create, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);
            sw.WriteLine(info);
            sw.Dispose();
            fs.Dispose();
        }
        /// <summary>
        /// Finds the "©nam" and "©ART" markers in the Windows-1252 text, skips 16 characters past
        /// each, takes the next 200 characters, keeps the text before the first run of three nulls
        /// and trims leading nulls; Substring throws if fewer than 200 characters follow.
        /// </summary>
        private M4PTag ReadTagFromFile(string file)
        {
            M4PTag tag = new M4PTag();
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader sr = new StreamReader(fs, System.Text.Encoding.GetEncoding(1252)))
                {
                    string info = sr.ReadToEnd();
                    var titleindex = info.IndexOf("©nam");
                    var artistindex = info.IndexOf("©ART");
                    tag.Title = info.Substring(titleindex+16, 200).Split(new string[] { "\0\0\0" }, StringSplitOptions.RemoveEmptyEntries)[0].TrimStart('\0');
                    tag.Artist = info.Substring(artistindex+16, 200).Split(new string[] { "\0\0\0" }, StringSplitOptions.RemoveEmptyEntries)[0].TrimStart('\0');
                }
            }
            return tag;
        }


        private ID3Tag ReadID3v23TagFromInfo(string info)
        {
            ID3Tag tag = new ID3Tag();
            int TitleIndex = info.IndexOf("TIT2");
            int ArtistIndex = info.IndexOf("TPE2");
            int ArtistIndex2 = info.IndexOf("TPE1");
            // Uses whichever of TPE2 and TPE1 appears first in the file, or TPE1 alone when TPE2
            // is absent.
            if (ArtistIndex == -1 || (ArtistIndex2 != -1 && ArtistIndex2 < ArtistIndex))
            {
                ArtistIndex = ArtistIndex2;   
            }

            // Known frame IDs used to find where the title or artist frame ends; the earliest one
            // found after position 0 marks the start of the next frame.
            string[] strings = new string[] { "TRCK", "TALB", "TPE1", "TPE2", "TIT2", "COMM", "TCOM", "TCOP", "TCON", "TPE3", "TYER", "TPUB", "PRIV", "TENC", "TPOS", "TLEN", "MCDI" };
            int[] sPos = new int[strings.Length];

            string substring1 = info.Substring(TitleIndex, 200);

            int earliestIndex1 = substring1.Length;

            for (int i = 0; i < strings.Length; i++)
            {
               sPos[i] = substring1.IndexOf(strings[i]);
            }
            for (int i = 0; i < sPos.Length; i++)
            {
                // Position 0 is skipped because it is the frame's own ID, which is always at the
                // start of the substring.
                if (sPos[i] < earliestIndex1 && sPos[i] != -1 && sPos[i] != 0)
                {
                    earliestIndex1 = sPos[i];
                }
            }

            substring1 = substring1.Substring(0, earliestIndex1);

            string[] substrings1 = substring1.Split(new string[] { "\0\0\0" }, StringSplitOptions.RemoveEmptyEntries);
            
            // Takes the last non-empty piece, e.g. "TIT2\0\0\0\x0B\0\0\0Song" splits into "TIT2",
            // "\x0B" and "Song", and "Song" becomes the title.
            for (int i = substrings1.Length-1; i > -1; i--)
            {
                tag.Title = substrings1[i].Replace("\0", "").Trim();
                if (tag.Title != "")
                {
                    break;
                }
            }

            
            string substring2 = info.Substring(ArtistIndex, 200);
            earliestIndex1 = substring2.Length;
            for (int i = 0; i < strings.Length; i++)
            {
                sPos[i] = substring2.IndexOf(strings[i]);
            }
            for (int i = 0; i < sPos.Length; i++)
            {
                if (sPos[i] < earliestIndex1 && sPos[i] != -1 && sPos[i] != 0)
                {
                    earliestIndex1 = sPos[i];
                }
            }
            substring2 = substring2.Substring(0, earliestIndex1);
            string[] substrings2 = substring2.Split(new string[] { "\0\0\0" }, StringSplitOptions.RemoveEmptyEntries);
            
            for (int i = substrings2.Length-1; i >-1; i--)
            {
                tag.Artist = substrings2[i].Replace("\0", "").Trim();
                if (tag.Artist != "")
                {
                    break;
                }
            }

            return tag;
        }

        private ID3Tag ReadID3v22TagFromInfo(string info)
        {
            ID3Tag tag = new ID3Tag();
            int TitleIndex = info.IndexOf("TT2");
            int ArtistIndex = info.IndexOf("TP1");
            // Skips 7 characters past the three-letter frame ID, keeps the text before the first
            // double null within the next 100 characters, then drops the last four characters of
            // that piece; the artist below is read the same way.
            tag.Title = info.Substring(TitleIndex + 7, 100).Split(new string[] { "\0\0" }, StringSplitOptions.RemoveEmptyEntries)[0];
            tag.Title = tag.Title.Substring(0, tag.Title.Length - 4);
            tag.Artist = info.Substring(ArtistIndex + 7, 100).Split(new string[] { "\0\0" }, StringSplitOptions.RemoveEmptyEntries)[0];
            tag.Artist = tag.Artist.Substring(0, tag.Artist.Length - 4);
            return tag;
        }

        private byte[] ReadID3FromFileToByte(string sLocalFile)
        {
            using (FileStream f = new FileStream(sLocalFile, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader r = new BinaryReader(f))
                {
                    // Positions at the last 128 bytes; ReadBytes returns only what remains, so the
                    // array holds exactly that 128-byte trailer.
                    r.BaseStream.Position = f.Length - 128;
                    return r.ReadBytes((int)f.Length);
                }
            }
        }
        private byte[] ReadID3EFromFileToByte(string sLocalFile)
        {
            using (FileStream f = new FileStream(sLocalFile, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader r = new BinaryReader(f))
                {
                    // The last 355 bytes cover the 227-byte extended block followed by the
                    // 128-byte plain trailer.
                    r.BaseStream.Position = f.Length - 355;
                    return r.ReadBytes((int)f.Length);
                }
            }
        }
        private ID3Tag ID3BytesToID3Struct(byte[] bRawID3)
        {
            // The array is pinned so Marshal.PtrToStructure can copy its bytes into the fixed-size
            // struct fields, then freed at once; the array must be at least 128 bytes long.
            GCHandle handle = GCHandle.Alloc(bRawID3, GCHandleType.Pinned);
            ID3TagByte body = (ID3TagByte)Marshal.PtrToStructure(
                                                    handle.AddrOfPinnedObject(),
                                                    typeof(ID3TagByte));
            handle.Free();

            char[] cArtist = new char[body.bArtistsName.Length];
            char[] cTrack = new char[body.bTrackName.Length];

            int i = 0;
            foreach (byte Char in body.bArtistsName)
            {
                // Convert.ToChar maps each byte to the char with the same code, so bytes above 127
                // are read as Latin-1, not Windows-1252.
                cArtist[i] = Convert.ToChar(Char);
                i++;
            }
            i = 0;
            foreach (byte Char in body.bTrackName)
            {
                cTrack[i] = Convert.ToChar(Char);
                i++;
            }

            ID3Tag tag = new ID3Tag();
            tag.Artist = new string(cArtist).Replace("\0", "").Trim();
            tag.Title = new string(cTrack).Replace("\0", "").Trim();

            return tag;
        }

        private ID3Tag ID3EBytesToID3EStruct(byte[] bRawID3E)
        {
            GCHandle handle = GCHandle.Alloc(bRawID3E, GCHandleType.Pinned);
            ID3ETagByte body = (ID3ETagByte)Marshal.PtrToStructure(
                                                    handle.AddrOfPinnedObject(),
                                                    typeof(ID3ETagByte));
            handle.Free();

            char[] cArtist = new char[body.bArtistsName.Length];
            char[] cTrack = new char[body.bTrackName.Length];

            int i = 0;
            foreach (byte Char in body.bArtistsName)
            {
                cArtist[i] = Convert.ToChar(Char);
                i++;
            }
            i = 0;
            foreach (byte Char in body.bTrackName)
            {
                cTrack[i] = Convert.ToChar(Char);
                i++;
            }

            // Skipping the 227 extended bytes leaves the 128-byte plain trailer; its 30-character
            // fields are read first and the extended block's 60 characters are appended, giving up
            // to 90 characters per field.
            ID3Tag tag = ID3BytesToID3Struct(bRawID3E.Skip(227).ToArray());
            tag.Artist += new string(cArtist).Replace("\0", "").TrimEnd();
            tag.Title += new string(cTrack).Replace("\0", "").TrimEnd();

            return tag;
        }

        struct M4PTag
        {
            public string Title;
            public string Artist;
        }
        struct ID3Tag
        {
            public string Title;
            public string Artist;
        }
        /// <summary>
        /// Byte layout of the 128-byte trailer, 3+30+30+30+4+30+1; field order and sizes must match
        /// the file exactly because the bytes are copied in sequence.
        /// </summary>
        struct ID3TagByte
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] bTagHeader;				// 3 Bytes = "TAG" or empty
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public byte[] bTrackName;				// 30 Bytes
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public byte[] bArtistsName;				// 30 Bytes
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public byte[] bAlbumName;				// 30 Bytes
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] bYear;					// 4 Bytes
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public byte[] bComment;					// 30 Bytes
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public byte[] bGenres;
        }
        /// <summary>
        /// Byte layout of the 227-byte extended block that precedes the plain trailer,
        /// 4+60+60+60+1+30+6+6; only the track and artist fields are used.
        /// </summary>
        struct ID3ETagByte
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] bTagHeader;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public byte[] bTrackName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public byte[] bArtistsName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public byte[] bAlbumName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public byte[] bSpeed;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
            public byte[] bGenres;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] bStart;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] bEnd;
        }
    }
}

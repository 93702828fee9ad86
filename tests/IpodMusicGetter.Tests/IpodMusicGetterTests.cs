/*
 * Exercises the IpodMusicGetter form through reflection, setting and reading its private fields
 * and invoking its private click handlers. Byte builders assemble ID3v1, ID3v2.2, ID3v2.3 and MP4
 * files in memory. GetMusic writes them into a temporary iPod-style Music tree, starts the copy
 * and polls the form's progress field. Assertions then check the copied names and bytes, the log,
 * and the folder pickers, so every test depends on the form's field and handler names staying as
 * written.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Xunit;

namespace IpodMusicGetter.Tests
{
    public class IpodMusicGetterTests
    {
        /// <summary>
        /// Covers private instance and static members, since none of the form's fields or handlers
        /// used here are public.
        /// </summary>
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        static readonly Encoding Latin = Encoding.GetEncoding(1252);

        static object Get(IpodMusicGetter form, string field)
        {
            return typeof(IpodMusicGetter).GetField(field, Members).GetValue(form);
        }

        static void Click(IpodMusicGetter form, string handler)
        {
            // Handlers get null for both the sender and the event arguments.
            typeof(IpodMusicGetter).GetMethod(handler, Members).Invoke(form, new object[] { null, null });
        }

        static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        static byte[] Join(params object[] parts)
        {
            // Each part must be either raw bytes or a string, which is encoded with Latin; any
            // other type fails the cast.
            return parts.SelectMany(part => part as byte[] ?? Latin.GetBytes((string)part)).ToArray();
        }

        static byte[] Size(int size, int bytes)
        {
            // Writes size big-endian into the given byte count, so Size(300, 4) gives 0, 0, 1, 44;
            // bits above that count are dropped.
            return Enumerable.Range(0, bytes).Select(i => (byte)(size >> 8 * (bytes - 1 - i))).ToArray();
        }

        static string Field(string text, int length)
        {
            // PadRight never truncates, so text must already fit the field width.
            return text.PadRight(length, '\0');
        }

        static byte[] Mp3(int version, params byte[][] frames)
        {
            var body = frames.SelectMany(frame => frame).Concat(new byte[200]).ToArray();
            // The ten-byte header carries version, zero revision and flags, then a syncsafe size
            // of seven bits per byte in only its last two bytes, so the body must stay under 16384
            // bytes; a 250-byte body gives 1 and 122. The frames get 200 zero bytes of padding
            // inside the tag, and 100 zero bytes follow the tag.
            return Join("ID3", new byte[] { (byte)version, 0, 0, 0, 0, (byte)(body.Length >> 7), (byte)(body.Length & 127) }, body, new byte[100]);
        }

        static byte[] Frame23(string id, string text)
        {
            // The size counts the text plus the encoding byte, so "First Song" gives 11; the three
            // zero bytes are two flag bytes and encoding 0.
            return Join(id, Size(text.Length + 1, 4), new byte[3], text);
        }

        static byte[] Frame22(string id, string text)
        {
            // ID3v2.2 frame with a three-byte id and size; the size covers the encoding byte, the
            // text and a closing NUL, hence length plus 2.
            return Join(id, Size(text.Length + 2, 3), new byte[1], text, new byte[1]);
        }

        static byte[] Id3v1(string title, string artist)
        {
            // Builds a 128-byte tag: 3 header bytes, 30-byte title, artist and album fields, a
            // 4-byte year, and 31 zero bytes for comment and genre.
            return Join("TAG", Field(title, 30), Field(artist, 30), Field("Album", 30), "2001", new byte[31]);
        }

        static byte[] ExtendedId3v1(string title, string artist)
        {
            // Builds a 227-byte tag with 60-byte fields, which the tests place just before an
            // ID3v1 tag at the end of the file.
            return Join("TAG+", Field(title, 60), Field(artist, 60), Field("", 60), new byte[43]);
        }

        static byte[] Atom(string type, params object[] body)
        {
            var content = Join(body);
            // The box size includes its own eight-byte header, so an empty atom has size 8.
            return Join(Size(content.Length + 8, 4), type, content);
        }

        static byte[] Mp4(string brand, string title, string artist)
        {
            var ilst = Atom("ilst", Atom("\u00a9nam", Atom("data", Size(1, 4), Size(0, 4), title)),
                                    Atom("\u00a9ART", Atom("data", Size(1, 4), Size(0, 4), artist)));
            // ftyp holds the major brand, a zero minor version and the compatible brands; meta
            // begins with four version and flag bytes before ilst.
            return Join(Atom("ftyp", brand, Size(0, 4), brand, "mp42isom"),
                        Atom("moov", Atom("udta", Atom("meta", Size(0, 4), ilst))), Atom("mdat", new byte[200]));
        }

        static string GetMusic(IpodMusicGetter form, params (string path, byte[] bytes)[] files)
        {
            var ipod = NewFolder();
            foreach (var file in files)
            {
                var path = Path.Combine(ipod, "Music", file.path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, file.bytes);
            }
            var output = NewFolder();
            // Setting the folders directly skips the folder dialogs.
            typeof(IpodMusicGetter).GetField("ipodsource", Members).SetValue(form, ipod);
            typeof(IpodMusicGetter).GetField("folderdestination", Members).SetValue(form, output);
            Click(form, "GetMusic_Click");
            var folders = Directory.GetDirectories(Path.Combine(ipod, "Music")).Length;
            // Polls dsprogress every 50 ms until it reaches the number of folders under Music,
            // giving up after 30 seconds; with F00, F01 and F02 it waits for 3.
            for (var waited = 0; (double)Get(form, "dsprogress") < folders && waited < 30000; waited += 50)
                Thread.Sleep(50);
            return output;
        }

        [Fact]
        public void GetMusicCopiesEveryTrackByItsTags()
        {
            var form = new IpodMusicGetter();
            var tracks = new[]
            {
                ("F00/AAAA.mp3", "The Testers - First Song.mp3", Mp3(3, Frame23("TIT2", "First Song"), Frame23("TPE1", "The Testers"), Frame23("TALB", "Album"))),
                ("F00/BBBB.m4a", "Mp4 Band - Second Song.m4a", Mp4("M4A ", "Second Song", "Mp4 Band")),
                ("F01/CCCC.mp3", "Old Tagger - Third Song.mp3", Mp3(2, Frame22("TT2", "Third Song"), Frame22("TP1", "Old Tagger"), Frame22("TAL", "Album"))),
                ("F01/DDDD.mp3", "Plain V1 - Fourth Song.mp3", Join(new byte[300], Id3v1("Fourth Song", "Plain V1"))),
                ("F02/EEEE.m4p", "Protected Act - Fifth Song.m4p", Mp4("M4P ", "Fifth Song", "Protected Act")),
            };
            // notes.txt has no tag, so it should be logged rather than copied.
            var output = GetMusic(form, tracks.Select(track => (track.Item1, track.Item3)).Concat(new[] { ("F02/notes.txt", new byte[10]) }).ToArray());

            // Copies are named Artist - Title with the source extension, and log.txt is the only
            // other file.
            Assert.Equal(tracks.Select(track => track.Item2).Concat(new[] { "log.txt" }).OrderBy(name => name),
                         Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(name => name));
            foreach (var track in tracks)
                Assert.Equal(track.Item3, File.ReadAllBytes(Path.Combine(output, track.Item2)));
            var notes = Directory.GetFiles(Path.Combine((string)Get(form, "ipodsource"), "Music", "F02"), "*.txt")[0];
            // The log holds one line for each rejected file, naming its full source path.
            Assert.Equal(new[] { notes + " is not in a valid format" }, File.ReadAllLines(Path.Combine(output, "log.txt")));
            typeof(IpodMusicGetter).GetMethod("ts_Elapsed", Members).Invoke(form, new object[] { null, null });
            Assert.Equal(100, ((ProgressBar)Get(form, "progressBar")).Value);

            var unpicked = new IpodMusicGetter();
            // With no folder picked, and then with only the iPod folder picked, the click must
            // start nothing, so dsprogress is still 0 a second later.
            Click(unpicked, "GetMusic_Click");
            typeof(IpodMusicGetter).GetField("ipodsource", Members).SetValue(unpicked, Get(form, "ipodsource"));
            Click(unpicked, "GetMusic_Click");
            Thread.Sleep(1000);
            Assert.Equal(0.0, Get(unpicked, "dsprogress"));
        }

        [Fact]
        public void TagReadersNameTheCopiesByTheirRules()
        {
            var output = GetMusic(new IpodMusicGetter(),
                ("F00/AAAA.mp3", Mp3(3, Frame23("TIT2", "Caf\u00e9 Song"), Frame23("TPE1", "Latin Tagger"), Frame23("TALB", "Album"))),
                ("F00/BBBB.mp3", Join(new byte[300], ExtendedId3v1("", ""), Id3v1("Sixth Song", "Extended Tag"))),
                ("F00/CCCC.mp3", Join(new byte[300], ExtendedId3v1(" The Size", ""), Id3v1("A Title Longer Than Thirty But", "Long Tagger"))),
                ("F00/DDDD.mp3", Mp3(3, Frame23("TIT2", "Seventh Song"), Frame23("TPE2", "Band Only"), Frame23("TALB", "Album"))),
                ("F00/EEEE.mp3", Mp3(3, Frame23("TIT2", "Eighth Song"), Frame23("TPE1", "Lead Singer"), Frame23("TPE2", "Whole Band"), Frame23("TALB", "Album"))));

            // Expected names show the tag rules: é survives, empty extended fields fall back to
            // ID3v1, and a non-empty extended title is appended to the 30-character ID3v1 title.
            // TPE2 is used when TPE1 is absent, and TPE1 wins when both are present.
            Assert.Equal(new[] { "Band Only - Seventh Song.mp3", "Extended Tag - Sixth Song.mp3", "Latin Tagger - Caf\u00e9 Song.mp3",
                                 "Lead Singer - Eighth Song.mp3", "Long Tagger - A Title Longer Than Thirty But The Size.mp3" },
                         Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void FolderButtonsKeepThePickedFolders()
        {
            var form = new IpodMusicGetter();
            var picked = NewFolder();
            // A WinForms timer ticks only while a message loop runs, such as a shown dialog's
            // modal loop; each tick then presses the accept button of the first open form that has
            // one.
            var answer = new Timer { Interval = 200 };
            answer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.AcceptButton != null);
                if (dialog != null)
                    dialog.AcceptButton.PerformClick();
            };
            answer.Start();
            // Each triple names the dialog field, the handler that shows it, and the field that
            // must keep the chosen path.
            foreach (var button in new[] { new[] { "GetDestination", "PickDestination_Click", "folderdestination" },
                                           new[] { "GetiPod", "iPodFiles_Click", "ipodsource" } })
            {
                ((FolderBrowserDialog)Get(form, button[0])).SelectedPath = picked;
                Click(form, button[1]);
                Assert.Equal(picked, Get(form, button[2]));
            }
            answer.Stop();
        }
    }
}

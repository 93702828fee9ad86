using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace IpodMusicGetter.Tests
{
    public class IpodMusicGetterTests
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

        static object Get(IpodMusicGetter form, string field)
        {
            return typeof(IpodMusicGetter).GetField(field, Members).GetValue(form);
        }

        static void Click(IpodMusicGetter form, string handler)
        {
            typeof(IpodMusicGetter).GetMethod(handler, Members).Invoke(form, new object[] { null, null });
        }

        static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        [Fact]
        public void FolderButtonsKeepThePickedFolders()
        {
            var form = new IpodMusicGetter();
            var picked = NewFolder();
            var answer = new Timer { Interval = 200 };
            answer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.AcceptButton != null);
                if (dialog != null)
                    dialog.AcceptButton.PerformClick();
            };
            answer.Start();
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

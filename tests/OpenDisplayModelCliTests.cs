/*
 * Drives OpenDisplayModelCli.AskForDisplayModelFile through the captured console: Answer queues
 * the reply, the call reads it, and the test checks the result. On success that is the path and
 * file name the command keeps; on refusal it is the message written after the prompt. Files are
 * created in the per-test folder, so which paths exist is known.
 */
using System.IO;
using Autodesk.Map.IM.RibbonItems.OpenDisplayModel;
using Xunit;
using Drawing = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Autodesk.Map.IM.RibbonItems.Tests
{
    public class OpenDisplayModelCliTests : HostTest
    {
        private const string Prompt = "Choose display model file";

        private readonly OpenDisplayModelCli command = new OpenDisplayModelCli(new Drawing());

        [Fact]
        public void TypedPathOfAnExistingDisplayModelFileIsTaken()
        {
            var path = Path.Combine(Folder, "Streets.tbdm");
            File.WriteAllText(path, "<DisplayModel name='Streets' />");
            Answer(path + "\n");

            Assert.True(command.AskForDisplayModelFile());
            Assert.Equal(path, command.FullPathName);
            Assert.Equal("Streets.tbdm", command.FileName);
        }

        [Fact]
        public void EmptyAnswerMissingFileAndOtherExtensionAreRefusedAndACancelSilently()
        {
            var missing = Path.Combine(Folder, "Missing.tbdm");
            var text = Path.Combine(Folder, "Streets.txt");
            File.WriteAllText(text, "");

            Assert.Equal("No file specified.", Refusal("\n"));
            Assert.Equal("File " + missing + " does not exist", Refusal(missing + "\n"));
            Assert.Equal("File is not a Topobase Display Model file.", Refusal(text + "\n"));
            // An empty reader, unlike a blank line, acts as a cancel: the call returns false,
            // writes nothing besides the prompt, and FullPathName stays null after every refusal.
            Assert.Equal("", Refusal(""));
            Assert.Null(command.FullPathName);
        }

        /// <summary>
        /// What the command line shows after the prompt when the answer is refused.
        /// </summary>
        private string Refusal(string answer)
        {
            Answer(answer);
            // Output from earlier calls in the same test is skipped and the prompt text removed,
            // so only this answer's refusal message remains.
            var start = Output.Length;
            Assert.False(command.AskForDisplayModelFile());
            return Output.Substring(start).Replace(Prompt, "").Trim();
        }
    }
}

/*
 * Builds a PlotTransparencyOverrideSplitButton with one command button and initializes it so the
 * button gets its command handler. It then runs that handler against a queued console answer. Yes
 * with a numeric SystemVariableValue sends the SET command with that value, while No, or a value
 * that is not a number, sends nothing.
 */
using Autodesk.AutoCAD.Ribbon;
using Xunit;

namespace Autodesk.Map.IM.RibbonItems.Tests
{
    public class PlotTransparencyOverrideSplitButtonTests : HostTest
    {
        [Fact]
        public void YesSendsTheSetCommandWithTheButtonsValue()
        {
            Answer("Yes\n");

            Click(ShownButton(1));

            Assert.Contains("Command: ^C^C_SET;PLOTTRANSPARENCYOVERRIDE;1;", Output);
        }

        [Fact]
        public void NoOrAValueThatIsNotANumberSendsNothing()
        {
            Answer("No\n");
            Click(ShownButton(1));

            Answer("Yes\n");
            Click(ShownButton(new object()));

            Assert.DoesNotContain("Command:", Output);
        }

        /// <summary>
        /// A button of the split button, as the ribbon shows it.
        /// </summary>
        private static RibbonCommandButton ShownButton(object systemVariableValue)
        {
            var button = new RibbonCommandButton { SystemVariableValue = systemVariableValue };
            var splitButton = new PlotTransparencyOverrideSplitButton();
            splitButton.Items.Add(button);
            // Initialize runs after the button is in Items, so the handler that Click executes is
            // the one it assigns.
            splitButton.Initialize();
            return button;
        }

        private static void Click(RibbonCommandButton button) => button.CommandHandler.Execute(button);
    }
}

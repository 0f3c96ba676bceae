/*
 * Checks that setting the static Text.Ru switches the language of properties and formatted
 * messages read after it, in both directions.
 */
using Xunit;

namespace V2pnSetup.Tests
{
    [Collection("Text")]
    public class TextTests
    {
        [Fact]
        public void RuSwitchesStringsReadAfterwards()
        {
            bool before = Text.Ru;
            try
            {
                foreach (bool ru in new[] { false, true, false })
                {
                    Text.Ru = ru;
                    Assert.Equal(ru ? "Установка V2pn" : "V2pn setup", Text.WindowTitle);
                    Assert.Equal(ru ? "Установщик завершился с кодом 5." : "The installer stopped with code 5.",
                        Text.EngineFailed(5));
                }
            }
            finally
            {
                // Restores the flag so later tests in the Text collection see the language they
                // started with.
                Text.Ru = before;
            }
        }
    }
}

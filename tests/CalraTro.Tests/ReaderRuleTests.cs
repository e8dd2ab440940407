using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace CalraTro.Tests
{
    public class ReaderRuleTests
    {
        private static byte[] Hex(string hex) => hex == null ? null : Convert.FromHexString(hex.Replace(" ", ""));

        static ReaderRuleTests()
        {
            // The reader stand-in is built beside the program, not into the test output: load it from there.
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "CalraTro"))) root = Path.GetDirectoryName(root);
            string config = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
            string lib = Path.Combine(root, "CalraTro", "bin", config, "net10.0", "libwinscard.dll.so");
            try
            {
                NativeLibrary.SetDllImportResolver(typeof(PcscInterop).Assembly,
                    (name, _, _) => name == "winscard.dll" ? NativeLibrary.Load(lib) : IntPtr.Zero);
            }
            catch (InvalidOperationException) { } // another test class set one already
        }

        [Fact]
        public void Escape_AnswersEachCommandInOrder_ARefusedOneIsNullWithItsCode()
        {
            var commands = new[] { Hex("E000002300"), Hex("E0000099"), Hex("E000012000") }; // polling option, malformed, polling type
            byte[][] replies = PcscInterop.Escape("ACS ACR1552 1S CL Reader PICC 0", commands, out int rc);
            Assert.Equal(new[] { "E1000000018B", null, "E1000000018F" }, Array.ConvertAll(replies, r => r == null ? null : Convert.ToHexString(r)));
            Assert.Equal(unchecked((int)0x80100004), rc);
            replies = PcscInterop.Escape("no such reader", commands, out rc);
            Assert.Equal((null, PcscInterop.SCARD_E_UNKNOWN_READER), (replies[0], rc));
        }

        [Theory]
        [InlineData("E1000000018B", "8B")]
        [InlineData("E10000000190009000", "90")]  // bytes past the length are not data
        [InlineData("E100000000", "")]
        [InlineData("E1000000028B", null)]       // shorter than its length
        [InlineData("E0000000018B", null)]       // not an escape reply
        [InlineData("E1000000", null)]
        public void EscapeResultData_TakesTheLengthFromByteFour(string reply, string data)
        {
            byte[] got = ReaderLogic.EscapeResultData(Hex(reply));
            Assert.Equal(data, got == null ? null : Convert.ToHexString(got));
        }

        [Theory]
        [InlineData("8B", "8F", "Ok")]
        [InlineData("8A", "8F", "PollingOff")]
        [InlineData("8A", "0F", "PollingOff")]   // polling off is judged before the type
        [InlineData("8B", "0F", "NoEcp")]
        [InlineData(null, "8F", "Unknown")]
        [InlineData("8B", "", "Unknown")]
        public void JudgePolling_ReadsBitZeroOfTheOptionThenBitSevenOfTheType(string option, string type, string verdict)
        {
            Assert.Equal(Enum.Parse<ReaderLogic.PollingVerdict>(verdict), ReaderLogic.JudgePolling(Hex(option), Hex(type)));
        }

        [Theory]
        [InlineData("6F0A50084170706C65506179 9000", "Apple")]
        [InlineData("6F0C500A416E64726F6964506179 9000", "Google")]
        [InlineData("6F03500141 9000", "OtherWallet")]
        [InlineData("6F0A50084170706C65506179 6A82", "NotAWallet")]
        [InlineData("9000", "NotAWallet")]                    // no payload
        [InlineData("6A82", "NotAWallet")]
        [InlineData(null, "NotAWallet")]
        public void ClassifyOseAnswer_NeedsAPayloadWith9000_ThenTheLabelDecides(string reply, string answer)
        {
            var got = ReaderLogic.ClassifyOseAnswer(Hex(reply), out string oseHex);
            Assert.Equal(Enum.Parse<ReaderLogic.OseAnswer>(answer), got);
            Assert.Equal(answer == "NotAWallet" ? "" : reply.Replace(" ", ""), oseHex);
        }

        [Theory]
        [InlineData("04A1B2C3 9000", true, "04A1B2C3")]
        [InlineData("04 a1 b2 90 00", true, "04A1B2")]
        [InlineData("AB9000", true, "AB")]
        [InlineData("9000", false, "")]
        [InlineData("04A1B26A82", false, "")]
        [InlineData(null, false, "")]
        public void TryParseGetUidResponse_TakesTheUidBefore9000(string reply, bool ok, string uid)
        {
            Assert.Equal((ok, uid), (ReaderLogic.TryParseGetUidResponse(reply, out string got), got));
        }
    }
}

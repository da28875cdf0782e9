/*
 * Unit tests that fix how CAudibleActivation reads a licence response and builds an activation
 * request. The response tests feed ASCII entry lines followed by 70-byte signature blocks. They
 * check the returned signature bytes, the server's error text and a null result for malformed
 * headers. The request test checks the action word, the escaping of caller values and how the
 * device id becomes player_id.
 */
using System;
using System.Linq;
using System.Text;
using Audible.Activation;
using Xunit;

namespace AudibleWin32Adapter.Tests
{
    public class ActivationTests
    {
        private readonly CAudibleActivation activation = new CAudibleActivation();

        // A licence response made for the test: its entries, then the signature bytes.
        private static byte[] Response(string entries, byte[] signatures)
        {
            return Encoding.ASCII.GetBytes(entries).Concat(signatures).ToArray();
        }

        private static byte[] Signature(byte first)
        {
            // Builds seventy bytes counting up from first, wrapping past 255 through the byte
            // cast. Signature(1) is 1..70 and Signature(160) is 160..229, so the blocks for
            // different slots can be told apart.
            return Enumerable.Range(first, 70).Select(i => (byte)i).ToArray();
        }

        [Fact]
        public void ParseActivationResponse_GivesEachSlotsSignature_AndZerosForSlotsWithoutData()
        {
            byte[] one = activation.ParseActivationResponse(Response("(version=1)\n(filled_slot_count=1)\n(signature_size=70)\n(slot=0)\n(group_id=0)\n", Signature(1)));
            Assert.Equal(Signature(1), one);

            // Two slots are filled but only one signature block is supplied. The expected result
            // is the first signature followed by 70 zero bytes for the slot without data.
            byte[] two = activation.ParseActivationResponse(Response("(version=1)\n(filled_slot_count=2)\n(signature_size=70)\n(slot=0)\n(group_id=0)\n(slot=1)\n(group_id=0)\n", Signature(1)));
            Assert.Equal(Signature(1).Concat(new byte[70]), two);

            byte[] three = activation.ParseActivationResponse(Response("(version=2)\n(filled_slot_count=3)\n(signature_size=70)\n(slot=0)\n(group_id=0)\n(slot=1)\n(group_id=0)\n(slot=2)\n(group_id=1)\n", Signature(1).Concat(Signature(80)).Concat(Signature(160)).ToArray()));
            Assert.Equal(Signature(1).Concat(Signature(80)).Concat(Signature(160)), three);
        }

        [Fact]
        public void ParseActivationResponse_ThrowsTheServersErrorText()
        {
            var ex = Assert.Throws<CActivationException>(() => activation.ParseActivationResponse(Encoding.ASCII.GetBytes("(audible_error=Customer not found)\n")));
            Assert.Equal("Customer not found", ex.Message);
        }

        [Fact]
        public void ParseActivationResponse_GivesNullForMalformedResponses()
        {
            // Each response breaks the header once: one has no version entry, one gives
            // signature_size 69 against 70 signature bytes, and one gives a slot count of
            // 4294967295, the largest unsigned 32-bit value. All three must give null rather than
            // throw.
            Assert.Null(activation.ParseActivationResponse(Response("(filled_slot_count=1)\n(signature_size=70)\n(slot=0)\n(group_id=0)\n", Signature(1))));
            Assert.Null(activation.ParseActivationResponse(Response("(version=1)\n(filled_slot_count=1)\n(signature_size=69)\n(slot=0)\n(group_id=0)\n", Signature(1))));
            Assert.Null(activation.ParseActivationResponse(Response("(version=1)\n(filled_slot_count=4294967295)\n(signature_size=70)\n(slot=0)\n(group_id=0)\n", Signature(1))));
        }

        [Fact]
        public void CreateActivationRequest_EscapesTheCallersValues_AndSendsTwentyBytesOfTheDeviceId()
        {
            // Produces 24 bytes: 250..255, then 0..17 through the byte cast. Only the first 20 are
            // expected in player_id.
            byte[] deviceId = Enumerable.Range(250, 24).Select(i => (byte)i).ToArray();

            string register = activation.CreateActivationRequest("a b&c", "p=w#d", deviceId, "Model/1", true);
            string deregister = activation.CreateActivationRequest("a", "p", deviceId, "m", false);

            Assert.Contains("action=register&", register);
            Assert.Contains("action=de-register&", deregister);
            Assert.Contains("&user_alias=a%20b%26c&", register);
            Assert.Contains("&password=p%3Dw%23d&", register);
            Assert.EndsWith("&player_model=Model%2F1", register);
            Assert.Contains("&player_id=" + Uri.EscapeDataString(Convert.ToBase64String(deviceId, 0, 20)) + "&", register);

            // A four-byte id is expected to be padded with sixteen zero bytes to 20 bytes before
            // Base64 encoding and escaping.
            string shortId = activation.CreateActivationRequest("a", "p", new byte[] { 1, 2, 3, 4 }, "m", true);
            Assert.Contains("&player_id=" + Uri.EscapeDataString(Convert.ToBase64String(new byte[] { 1, 2, 3, 4 }.Concat(new byte[16]).ToArray())) + "&", shortId);
        }
    }
}

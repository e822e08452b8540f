using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Configuration;
using Nexus.TCBus;
using Nexus.TCBus.NXLogin;
using Nexus.TCBus.ServiceHelper.Encypt;
using Nexus.TCBus.ServiceHelper.Verify;
using StandIn;

public class GatewayTests
{
    /// <summary>A login envelope built as GrpcClient builds it (AesGcm, UAT key), sent over a channel built the
    /// library's way (the server's certificate fetched with Certificate.GetCertificateString, FortifyFix SslCredentials).</summary>
    [Fact]
    public async Task Login_round_trip_over_tls_answers_a_token()
    {
        // Both ports are "0", so the test reads the real gateway port back from host.Gateway.Port.
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Server:Host"] = "127.0.0.1", ["Server:GatewayPort"] = "0", ["Server:ApiInfoPort"] = "0",
        }).Build();
        await using var host = await StandInHost.StartAsync(settings);
        var pem = await Certificate.GetCertificateString($"https://127.0.0.1:{host.Gateway.Port}", 10000);
        var channel = new Grpc.Core.Channel("127.0.0.1", host.Gateway.Port, new FortifyFix.Grpc.SslCredentials(pem));
        try
        {
            var rq = new SgnAPILoginYoRQ { LoginInfo = new LoginInfoV2 { LoginID = "S98A01234567", Miima = "Pass1234" } };
            // Token is empty because login is the call that issues one; HL carries the encryption
            // type the server must use to decrypt.
            var msg = new ObberaPBMsg
            {
                Header = new() { BL = VerifyHelper.GetNowMillisecond(), TrackNO = "171*-E5913W", Account = "S98A01234567", Channel = "171", Token = "", HL = (int)EncryptType.AesGcm },
                Body = Any.Pack(rq),
            };
            // The request is packed into Any, its bytes are Base64-encoded and encrypted, and the
            // cipher text is packed again as a StringValue body.
            msg.Body = Any.Pack(new StringValue { Value = EncryptHelper.EncryptAesGcmToNCT(msg.Body.ToByteString().ToBase64(), "<UAT_AES_KEY>", "") });
            // The checksum is set only after the body swap, so it is calculated from the message
            // in its final, encrypted form.
            msg.Header.Data = VerifyHelper.CalculateChecksum(msg);

            var reply = await new NX_LoginSVC.NX_LoginSVCClient(channel).QrySgnAPILoginYoAsync(msg, deadline: DateTime.UtcNow.AddSeconds(10));

            Assert.Equal("0000", reply.Header.SysCode);
            Assert.Equal((int)EncryptType.AesGcm, reply.Header.HL);
            var text = EncryptHelper.DecryptAesGcmFromNCT(reply.Body.Unpack<StringValue>().Value, "<UAT_AES_KEY>");
            var rp = Any.Parser.ParseFrom(ByteString.FromBase64(text)).Unpack<SgnAPILoginYoRP>();
            Assert.Equal("0001", rp.RtnCode);
            Assert.NotEmpty(rp.Token);
        }
        finally
        {
            // The channel is shut down here, before the await using on the host disposes the
            // server when the method ends.
            await channel.ShutdownAsync();
        }
    }
}

// Stands in for the gateway's envelope handling: checks an ObberaPBMsg (checksum, scheme HL, key set,
// token of a logged-in account, function permission), opens its body, and seals the reply the way
// the client's GetBodyModelV2 reads it, in the request's scheme.
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Nexus.TCBus;
using Nexus.TCBus.ServiceHelper.Encypt;
using Nexus.TCBus.ServiceHelper.Verify;

namespace StandIn.Gateway;

/// <summary>A refusal: the reply carries this SysCode and no body.</summary>
public sealed class GatewayFault(string sysCode, string message) : Exception(message)
{
    public string SysCode { get; } = sysCode;
}

/// <summary>The client's key strings per environment (GrpcClient.GSSettings): UAT, then every other mode.
/// The UAT RSA key is public only, so UAT Asymmetric requests cannot be opened here.</summary>
sealed record KeySet(string AesKey, string AesIv, string RSAKey, string AesGcmKey, string RSAOaepKey)
{
    public static readonly KeySet[] All =
    [
        new("<UAT_AES_KEY>", "<UAT_AES_IV>", null, "<UAT_AES_KEY>", "<UAT_RSA_PRIVATE_KEY>"),
        new("<AES_KEY>", "<AES_IV>", "<RSA_PRIVATE_KEY>", "<AES_KEY>", "<RSA_PRIVATE_KEY>"),
    ];
}

static class Envelope
{
    const string KeyTable = "<KEY_TABLE>";
    static readonly JsonParser json = new(JsonParser.Settings.Default.WithIgnoreUnknownFields(true));

    /// <summary>Checks the checksum and opens the body with the key set that fits.</summary>
    public static T Open<T>(ObberaPBMsg rq, out KeySet keys) where T : IMessage<T>, new()
    {
        if (rq.Header == null || rq.Header.Data != VerifyHelper.CalculateChecksum(rq))
            throw new GatewayFault("4101", "檢查碼錯誤");
        foreach (var set in KeySet.All)
        {
            try
            {
                keys = set;
                return Decode<T>(rq, set);
            }
            catch (Exception) { }
        }
        throw new GatewayFault("4101", "無法解密");
    }

    static T Decode<T>(ObberaPBMsg rq, KeySet k) where T : IMessage<T>, new()
    {
        var h = rq.Header;
        var keyIv = EncryptHelper.GetEncryptKeyIv(h.Token, h.BL.ToString());
        string Gcm(string key, bool unique) => unique
            ? EncryptHelper.DecryptAesGcmFromNCT(rq.Body.Unpack<StringValue>().Value, key, "", "base64", "base64")
            : EncryptHelper.DecryptAesGcmFromNCT(rq.Body.Unpack<StringValue>().Value, key);
        return (EncryptType)h.HL switch
        {
            EncryptType.None => rq.Body.Unpack<T>(),
            EncryptType.Aes => json.Parse<T>(EncryptHelper.DecryptAES256(rq.BodyEnc, k.AesKey, k.AesIv)),
            EncryptType.UniqueAes => json.Parse<T>(EncryptHelper.DecryptAES256(rq.BodyEnc, keyIv.Item1, keyIv.Item2)),
            EncryptType.Asymmetric => json.Parse<T>(EncryptHelper.DecryptRSA(rq.BodyEnc, k.RSAKey)),
            EncryptType.AesGcm => FromAnyText<T>(Gcm(k.AesGcmKey, false)),
            EncryptType.UniqueAesGcm => FromAnyText<T>(Gcm(EncryptHelper.GetEncryptKey(h.Token, h.BL, KeyTable, 32), true)),
            EncryptType.AsymmetricRsaOAEP => FromAnyText<T>(EncryptHelper.DecryptRSAOaep(rq.Body.Unpack<StringValue>().Value, k.RSAOaepKey, "base64")),
            _ => throw new GatewayFault("4101", $"不支援加密類型:{h.HL}"),
        };
    }

    static T FromAnyText<T>(string base64) where T : IMessage<T>, new()
        => Any.Parser.ParseFrom(ByteString.FromBase64(base64)).Unpack<T>();

    /// <summary>The reply envelope: SysCode "0000" with the body in the request's scheme, or a fault code without one.</summary>
    public static ObberaPBMsg Seal(ObberaPBMsg rq, IMessage rp, KeySet k, string sysCode = "0000")
    {
        var h = new ObberaPBMsg.Types.ObberaPBHeader
        {
            BL = VerifyHelper.GetNowMillisecond(),
            TrackNO = rq.Header?.TrackNO ?? "",
            Account = rq.Header?.Account ?? "",
            Channel = rq.Header?.Channel ?? "",
            Token = rq.Header?.Token ?? "",
            HL = rp == null ? 0 : rq.Header.HL,
            SysCode = sysCode,
        };
        var msg = new ObberaPBMsg { Header = h, Body = rp == null ? new Any() : Any.Pack(rp) };
        switch ((EncryptType)h.HL)
        {
            case EncryptType.Aes:
                msg.BodyEnc = EncryptHelper.EncryptAES256(rp.ToString(), k.AesKey, k.AesIv);
                msg.Body = new Any();
                break;
            case EncryptType.UniqueAes:
                var keyIv = EncryptHelper.GetEncryptKeyIv(h.Token, h.BL.ToString());
                msg.BodyEnc = EncryptHelper.EncryptAES256(rp.ToString(), keyIv.Item1, keyIv.Item2);
                msg.Body = new Any();
                break;
            case EncryptType.Asymmetric:
                msg.BodyEnc = EncryptHelper.EncryptRSA(rp.ToString(), k.RSAKey);
                msg.Body = new Any();
                break;
            case EncryptType.AesGcm:
                msg.Body = Any.Pack(new StringValue { Value = EncryptHelper.EncryptAesGcmToNCT(msg.Body.ToByteString().ToBase64(), k.AesGcmKey, "") });
                break;
            case EncryptType.UniqueAesGcm:
                var key = EncryptHelper.GetEncryptKey(h.Token, h.BL, KeyTable, 32);
                msg.Body = Any.Pack(new StringValue { Value = EncryptHelper.EncryptAesGcmToNCT(msg.Body.ToByteString().ToBase64(), key, "", "base64", "base64") });
                break;
            case EncryptType.AsymmetricRsaOAEP:
                msg.Body = Any.Pack(new StringValue { Value = EncryptHelper.EncryptRSAOaep(msg.Body.ToByteString().ToBase64(), k.RSAOaepKey, "base64") });
                break;
        }
        h.Data = VerifyHelper.CalculateChecksum(msg);
        return msg;
    }
}

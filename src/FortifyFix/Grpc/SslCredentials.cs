/*
 * Grpc.Core channel credentials that set up SSL with only the given root certificates string, with
 * no client key-certificate pair and no peer-verification callback.
 */
using global::Grpc.Core;

namespace FortifyFix.Grpc;

public sealed class SslCredentials : ChannelCredentials
{
    private readonly string rootCertificates;

    public SslCredentials(string rootCertificates)
    {
        this.rootCertificates = rootCertificates;
    }

    public override void InternalPopulateConfiguration(ChannelCredentialsConfiguratorBase configurator, object state)
    {
        configurator.SetSslCredentials(state, rootCertificates, null, null);
    }
}

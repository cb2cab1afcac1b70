// Stand-in for the szsy gateway (…/api/pay/100/barcodepay, query, refund): the same interface and answers as lcsw
// (see Lcsw.cs), its own order book; szsy_url points the provider at /szsy.
namespace PayGateway.Providers
{
    public class Szsy : Lcsw
    {
        public override string Prefix => "/szsy/";
    }
}

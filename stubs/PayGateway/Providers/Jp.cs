// Stand-in for the jp pay API (jp_url = gateway/jp): the same API and answers as hnyz (Hnyz.cs), its own orders.
namespace PayGateway.Providers
{
    public class Jp : Hnyz
    {
        public override string Prefix => "/jp/";
    }
}

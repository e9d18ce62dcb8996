// Stand-in for the ASI plug-in contract of the host program that loads this server, which no
// registry here serves: the members IntegratedServer has for it.
namespace ASI
{
    /// <summary>
    /// Data access the host hands to its plug-ins.
    /// </summary>
    public interface IDataNet
    {
    }

    /// <summary>
    /// A server the host loads, starts and stops.
    /// </summary>
    public interface IServer
    {
        string Name();

        bool Init(IDataNet dataNet);

        bool Start(string host, params int[] port);

        bool Stop();

        string ErrorMsg();

        string Host();

        bool Status();
    }
}

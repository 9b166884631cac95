using RokuRemoteApp.Services.Model;
using RokuRemoteApp.Services.TCL;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Zeroconf;
using static RokuRemoteApp.Services.Model.Cmd;

namespace RokuRemoteApp.Services.Roku
{
    public class RokuTVPairingClient : TVPairingClient
    {
    }
}

using System.ServiceModel;
using MelvaRio;

namespace Connect
{
    [ServiceContract(Namespace = "https://alnevexmedical.com")]
    interface IStatusContract
    {
        [OperationContract]
        Status GetStatus();

        [OperationContract]
        void SendCommand(string cmd);
    }
}

using System;
using System.Threading.Tasks;

namespace Shared.Communication.Rpc.Interfaces
{
	public delegate void DisconnectedDelegate();

	public interface IRpcCommunication : IDisposable
	{
		event DisconnectedDelegate OnDisconnected;

		void Start();

		void NotificationWithObject(string method, object parameters);

		T Request<T>(string method, params object[] parameters);

		/// <summary>
		/// A null timeout leaves the choice of limit to the implementation.
		/// </summary>
		Task<T> RequestWithObjectTaskAsync<T>(string method, object parameters, int? timeout = default(int?));
	}
}

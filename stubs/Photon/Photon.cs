// Stand-in for Photon (Photon.Pun, ExitGames.Client.Photon): views found by id, send options and
// the event data a networked event hands to its handler. No network is behind them.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    public sealed class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private int _viewId;

        public int ViewID
        {
            get => _viewId;
            set
            {
                _viewId = value;
                Views[value] = this;
            }
        }

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;
    }
}

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }

    public sealed class EventData
    {
        public byte Code;
        public object CustomData;
    }
}

/*
 * The plugin's named network messages. Messages to the server and messages to the clients have
 * different names, so nothing a peer sends comes back to the same handler.
 */
using System;
using Unity.Collections;
using Unity.Netcode;

namespace TeltaRen
{
    public static class ZMTNetwork
    {
        private const string OxydeTabletToServer = "VelneVex.TeltaRen.OxydeTabletToServer";
        private const string OxydeTabletToClients = "VelneVex.TeltaRen.OxydeTablet";
        private const string RandomMoonsRequest = "VelneVex.TeltaRen.RandomMoonsRequest";
        private const string RandomMoonsAnswer = "VelneVex.TeltaRen.RandomMoons";
        private const string ScrapValue = "VelneVex.TeltaRen.ScrapValue";

        private static CustomMessagingManager Messaging => NetworkManager.Singleton.CustomMessagingManager;

        /// <summary>
        /// Puts the handlers on this peer's messaging manager; called when the round starts.
        /// </summary>
        public static void Register()
        {
            Messaging.RegisterNamedMessageHandler(OxydeTabletToServer, (sender, reader) =>
            {
                reader.ReadValueSafe(out bool unlocked);
                SendOxydeTablet(unlocked);
            });
            Messaging.RegisterNamedMessageHandler(OxydeTabletToClients, (sender, reader) =>
            {
                reader.ReadValueSafe(out bool unlocked);
                ApplyOxydeTablet(unlocked);
            });
            Messaging.RegisterNamedMessageHandler(RandomMoonsRequest, (sender, reader) =>
            {
                ModData modData = ZMTBase.ModDataInstance;
                if (string.IsNullOrEmpty(modData.selectedRandomMoons))
                    return;
                Send(RandomMoonsAnswer, sender, writer =>
                {
                    writer.WriteValueSafe(modData.selectedRandomMoons);
                    writer.WriteValueSafe(modData.lastRandomMoonsQuota);
                });
            });
            Messaging.RegisterNamedMessageHandler(RandomMoonsAnswer, (sender, reader) =>
            {
                reader.ReadValueSafe(out string selectedRandomMoons);
                reader.ReadValueSafe(out int lastRandomMoonsQuota);
                ZMTBase.ModDataInstance.selectedRandomMoons = selectedRandomMoons;
                ZMTBase.ModDataInstance.lastRandomMoonsQuota = lastRandomMoonsQuota;
                Patches.StartOfRoundPatch.RandomMoonsSyncReceived();
                ZMTBase.Instance.CalculateMoonPrices();
            });
            Messaging.RegisterNamedMessageHandler(ScrapValue, (sender, reader) =>
            {
                reader.ReadValueSafe(out ulong networkObjectId);
                reader.ReadValueSafe(out int scrapValue);
                if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject networkObject))
                    networkObject.GetComponent<GrabbableObject>()?.SetScrapValue(scrapValue);
            });
        }

        /// <summary>
        /// The server applies the tablet and tells every client; a client asks the server to.
        /// </summary>
        public static void SendOxydeTablet(bool unlocked)
        {
            if (!NetworkManager.Singleton.IsServer)
            {
                Send(OxydeTabletToServer, NetworkManager.ServerClientId, writer => writer.WriteValueSafe(unlocked));
                return;
            }
            ApplyOxydeTablet(unlocked);
            Send(OxydeTabletToClients, null, writer => writer.WriteValueSafe(unlocked));
        }

        private static void ApplyOxydeTablet(bool unlocked)
        {
            ZMTBase.ModDataInstance.isOxydeOveride = unlocked;
            if (NetworkManager.Singleton.IsServer)
                ZMTBase.ModDataInstance.ZMTSaveData();
            ZMTBase.Instance.CalculateMoonPrices();
            ZMTBase.Instance.SetOxydeCostFromConfigs();
        }

        /// <summary>
        /// A client asks the host for its random moon selection; the host answers once it has one.
        /// </summary>
        public static void RequestRandomMoons()
        {
            Send(RandomMoonsRequest, NetworkManager.ServerClientId, writer => { });
        }

        /// <summary>
        /// The server sends an item's new scrap value to every client.
        /// </summary>
        public static void SendScrapValue(GrabbableObject grabbable)
        {
            if (!NetworkManager.Singleton.IsServer)
                return;
            Send(ScrapValue, null, writer =>
            {
                writer.WriteValueSafe(grabbable.NetworkObject.NetworkObjectId);
                writer.WriteValueSafe(grabbable.scrapValue);
            });
        }

        /// <summary>
        /// Sends to one client, or to all of them when clientId is null.
        /// </summary>
        private static void Send(string name, ulong? clientId, Action<FastBufferWriter> write)
        {
            using FastBufferWriter writer = new FastBufferWriter(1024, Allocator.Temp);
            write(writer);
            if (clientId.HasValue)
                Messaging.SendNamedMessage(name, clientId.Value, writer, NetworkDelivery.Reliable);
            else
                Messaging.SendNamedMessageToAll(name, writer, NetworkDelivery.Reliable);
        }
    }
}

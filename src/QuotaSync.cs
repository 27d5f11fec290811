/*
 * Raises the kill quotas of two trial quest types by half, once per quest, and keeps clients in
 * step with the server over a request/response message pair. Apply scales a quest's quota and
 * records the quest so later calls leave it alone. Tick should be called often; it runs at most
 * once per second of unscaled time. It registers a server handler that answers each request with
 * one response per quest runner holding a positive quota, registers a response handler on each
 * client, and has pure clients send a request.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Quests;
using RoR2.Quests.TrialQuests;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using System.Runtime.CompilerServices;

namespace TrialSpawnGuard;

static class QuotaSync
{
    /// <summary>
    /// Weak keys let finished quests be collected without ever clearing this table.
    /// </summary>
    private static readonly ConditionalWeakTable<BaseQuest,object> applied = new();
    private static readonly HashSet<NetworkClient> registered = new();
    private const short Request = 29873;
    private const short Response = 29874;
    private static bool serverRegistered;
    private static float next;

    /// <summary>
    /// A result of 0 means the quest has no quota, and every caller skips such quests.
    /// </summary>
    internal static int Get(BaseQuest quest)
    {
        if (quest is TrialQuestSurvivorMonstersOffMap offMap) return offMap.killQuota;
        if (quest is TrialQuestSurvivorMonstersIntoRifts intoRifts) return intoRifts.killsRequired;
        return 0;
    }

    private static void Set(BaseQuest quest,int quota)
    {
        if (quest is TrialQuestSurvivorMonstersOffMap offMap) offMap.killQuota = quota;
        if (quest is TrialQuestSurvivorMonstersIntoRifts intoRifts) intoRifts.killsRequired = quota;
    }

    internal static void Apply(BaseQuest quest)
    {
        if (!Plugin.Active || !Plugin.Instance.SceneBalance || Get(quest) <= 0 || applied.TryGetValue(quest,out _)) return;
        applied.Add(quest,new object());
        // For example, 7 becomes (21 + 1) / 2 = 11. The long math avoids overflow, and the result
        // is capped at 1,000,000.
        Set(quest,(int)Math.Min(1000000L,(Get(quest) * 3L + 1L) / 2L));
        Plugin.Trace("QUOTA " + Get(quest));
    }

    internal static void Tick()
    {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        if (NetworkServer.active)
        {
            if (!serverRegistered)
            {
                NetworkServer.RegisterHandler(Request,message =>
                {
                    foreach (var runner in InstanceTracker.GetInstancesList<QuestRunner>())
                    {
                        int quota = Get(runner.quest);
                        if (quota > 0) message.conn.Send(Response,new Payload{runnerId = runner.netId,quota = quota});
                    }
                });
                serverRegistered = true;
            }
        }
        else serverRegistered = false;
        // Clearing the set lets handlers be registered again on clients after a disconnect.
        if (!NetworkClient.active) { registered.Clear(); return; }
        foreach (NetworkClient client in NetworkClient.allClients)
        {
            if (registered.Add(client)) client.RegisterHandler(Response,message =>
            {
                var payload = message.ReadMessage<Payload>();
                // Rejects quotas outside the range Apply can produce.
                if (payload.quota < 1 || payload.quota > 1000000) return;
                GameObject obj = ClientScene.FindLocalObject(payload.runnerId);
                QuestRunner runner = obj ? obj.GetComponent<QuestRunner>() : null;
                if (runner && Get(runner.quest) > 0) Set(runner.quest,payload.quota);
            });
            // A host already holds the server's values, so only pure clients send a request.
            if (client.isConnected && Run.instance && !NetworkServer.active)
                client.Send(Request,new Empty());
        }
    }

    private sealed class Empty:MessageBase
    {
        public override void Serialize(NetworkWriter writer){}
        public override void Deserialize(NetworkReader reader){}
    }

    private sealed class Payload:MessageBase
    {
        public NetworkInstanceId runnerId;
        public int quota;
        /// <summary>
        /// The write order must match the read order in Deserialize.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(runnerId);
            writer.Write(quota);
        }
        public override void Deserialize(NetworkReader reader)
        {
            runnerId = reader.ReadNetworkId();
            quota = reader.ReadInt32();
        }
    }
}

/*
 * Lists the session's players and acts on one of them, doing the work here when the target is the
 * host, peer id 0, and otherwise sending a routed RPC to that player's peer. Collect rebuilds a
 * list of GauntletPlayer values that Teleport, Message, JoinRun and LeaveRun take back in. Moves
 * received over MoveRpc are applied only once RegisterRpc has been called and only when they come
 * from the host. A Harmony postfix on Player.UpdateTeleport releases a local teleport into a known
 * arena when its destination is loaded but the wait has run long.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValhallaGauntlet.Arena;

namespace ValhallaGauntlet.Run;

/// <summary>
///     A viking of the group, by network id: peer 0 is the host, who has no peer entry.
/// </summary>
internal struct GauntletPlayer
{
    /// <summary>
    /// 0 for the host; otherwise the peer's uid, which routed RPCs are sent to.
    /// </summary>
    public long PeerId;
    public string Name;
    public Vector3 Position;
    public bool Alive;
    /// <summary>
    /// ZDOID.None when the peer's character could not be found.
    /// </summary>
    public ZDOID Character;

    public bool IsLocal => PeerId == 0;
}

/// <summary>
///     Only a client can move its own character, so teleports and messages to another player are sent to
///     that player's peer.
/// </summary>
internal static class GauntletPlayers
{
    private const string VanillaShowMessageRpc = "ShowMessage";
    private const string MoveRpc = "ValhallaGauntlet_Move";
    /// <summary>Moves within this distance are set on the spot rather than done as a teleport.</summary>
    private const float NearMove = 100f;

    /// <summary>How long an arena teleport may wait on its destination's floor before the wait is given up.</summary>
    private const float StuckTeleportSeconds = 10f;

    /// <summary>The same, for a distant teleport.</summary>
    private const float StuckDistantSeconds = 20f;

    /// <summary>How far past an arena's edge, in metres, a teleport's destination still counts as into the arena.</summary>
    private const float ArenaTeleportMargin = 10f;

    /// <summary>Every player in the game, listed fresh: the host first, by its character or else by its
    ///     profile (a dedicated server has none), then every ready peer with its name, position and whether
    ///     its character is alive.</summary>
    public static void Collect(List<GauntletPlayer> into)
    {
        // Cleared first, so an early return leaves an empty list rather than the previous players.
        into.Clear();
        var znet = ZNet.instance;
        if (!znet || ZDOMan.instance == null)
            return;
        var host = Player.m_localPlayer;
        // Without a local character the host's profile name and reference position are used; Alive
        // then stays false and Character keeps its default.
        if (host)
            into.Add(new GauntletPlayer
            {
                PeerId = 0, Name = host.GetPlayerName(), Position = host.transform.position,
                Alive = !host.IsDead(), Character = host.GetZDOID()
            });
        else if (!znet.IsDedicated() && Game.instance != null && Game.instance.GetPlayerProfile() != null)
            into.Add(new GauntletPlayer
            {
                PeerId = 0, Name = Game.instance.GetPlayerProfile().GetName(), Position = znet.GetReferencePosition()
            });

        foreach (var peer in znet.GetPeers())
        {
            // Peers that are not ready yet are left out.
            if (!peer.IsReady())
                continue;
            // The character's ZDO gives the live position; without one the peer's reference
            // position is used and the player counts as not alive.
            var zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            into.Add(new GauntletPlayer
            {
                PeerId = peer.m_uid,
                Name = string.IsNullOrEmpty(peer.m_playerName) ? "A viking" : peer.m_playerName,
                Position = zdo != null ? zdo.GetPosition() : peer.m_refPos,
                Alive = zdo != null && !zdo.GetBool(ZDOVars.s_dead),
                Character = zdo != null ? peer.m_characterID : ZDOID.None
            });
        }
    }

    /// <summary>
    ///     Puts a player into a run that was already under way: directly when that player is the host, and
    ///     by asking the peer otherwise.
    /// </summary>
    public static void JoinRun(GauntletPlayer player, int runId, int skillLevel, bool putAside)
    {
        if (player.IsLocal)
            RunSnapshot.Join(runId, skillLevel, putAside);
        else
            ZRoutedRpc.instance?.InvokeRoutedRPC(player.PeerId, "ValhallaGauntlet_Join", runId, skillLevel, putAside);
    }

    /// <summary>
    ///     Takes a player back out of a run: directly for the host and by asking the peer otherwise; the message
    ///     to the player is the caller's to send with <see cref="Message" />.
    /// </summary>
    public static void LeaveRun(GauntletPlayer player, int runId)
    {
        if (player.IsLocal)
            RunSnapshot.Leave(runId);
        else
            ZRoutedRpc.instance?.InvokeRoutedRPC(player.PeerId, "ValhallaGauntlet_Leave", runId);
    }

    public static void Teleport(GauntletPlayer player, Vector3 position, Quaternion rotation)
    {
        if (player.IsLocal)
            MoveLocal(position, rotation);
        else
            ZRoutedRpc.instance?.InvokeRoutedRPC(player.PeerId, MoveRpc, position, rotation);
    }

    public static void RegisterRpc()
    {
        // Dereferences ZRoutedRpc.instance directly, so it throws if called before that exists; a
        // move is acted on only when RunSnapshot.FromHost accepts the sender.
        ZRoutedRpc.instance.Register<Vector3, Quaternion>(MoveRpc, (sender, position, rotation) =>
        {
            if (RunSnapshot.FromHost(sender))
                MoveLocal(position, rotation);
        });
    }

    /// <summary>
    ///     Moves the local character: within <see cref="NearMove" /> over known ground it is set there on the
    ///     spot, kept above the terrain; everything else is a teleport.
    /// </summary>
    public static void MoveLocal(Vector3 position, Quaternion rotation)
    {
        var player = Player.m_localPlayer;
        // A dead or already teleporting character is left where it is, so a second move during a
        // teleport is dropped.
        if (!player || player.IsDead() || player.IsTeleporting())
            return;
        // The distance ignores height, and a target where GetHeight finds no ground goes the
        // teleport way.
        if (Utils.DistanceXZ(player.transform.position, position) <= NearMove && Heightmap.GetHeight(position, out var floor))
        {
            // Ends any attachment first, so the character is not held to what it was attached to.
            if (player.IsAttached())
                player.AttachStop();
            var target = position;
            if (target.y < floor)
                target.y = floor;
            player.transform.SetPositionAndRotation(target, rotation);
            // The rigidbody is moved too and its velocity zeroed, so physics neither pulls the
            // character back nor carries old momentum to the new spot.
            var body = player.m_body;
            if (body)
            {
                body.position = target;
                body.linearVelocity = Vector3.zero;
            }

            // Sets the highest airborne point to the new height, so the change of position is not
            // taken as a fall.
            player.m_maxAirAltitude = target.y;
            player.SetLookDir(rotation * Vector3.forward);
        }
        else
        {
            // Passed as a non-distant teleport.
            player.TeleportTo(position, rotation, false);
        }
    }

    /// <summary>
    ///     A message to one player: shown here for the host, sent to the peer otherwise.
    /// </summary>
    public static void Message(GauntletPlayer player, MessageHud.MessageType type, string text)
    {
        if (player.IsLocal)
            ShowLocal(type, text);
        else
            MessagePeer(player.PeerId, type, text);
    }

    public static void ShowLocal(MessageHud.MessageType type, string text)
    {
        if (MessageHud.instance)
            MessageHud.instance.ShowMessage(type, text);
    }

    /// <summary>Sends a message through vanilla's own message RPC.</summary>
    public static void MessagePeer(long peerId, MessageHud.MessageType type, string text)
    {
        // The message type is sent as an int, the form the vanilla RPC takes.
        ZRoutedRpc.instance?.InvokeRoutedRPC(peerId, VanillaShowMessageRpc, (int)type, text);
    }

    public static string Localize(string text)
    {
        // Before localization is set up the text is returned unchanged.
        return Localization.instance == null ? text : Localization.instance.Localize(text);
    }

    /// <summary>
    ///     An arena teleport that is still waiting after its patience has run out, while its destination is
    ///     loaded and has a floor, is let go.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
    private static class StuckTeleport
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's own teleport is handled.
            if (!__instance.m_teleporting || __instance != Player.m_localPlayer)
                return;
            var patience = __instance.m_distantTeleport ? StuckDistantSeconds : StuckTeleportSeconds;
            // Distant teleports wait 20 s and others 10 s, counted by the game's own teleport
            // timer.
            if (__instance.m_teleportTimer < patience)
                return;
            var destination = __instance.m_teleportTargetPos;
            // Only destinations that KnownArenas.Near accepts are released; other teleports keep
            // the game's normal waiting.
            if (!KnownArenas.Near(destination, ArenaTeleportMargin))
                return;
            // The zone must be loaded and have a floor, so the player is released onto ground
            // rather than into empty space.
            if (!ZoneSystem.instance || !ZoneSystem.instance.IsZoneLoaded(destination) || !ZoneSystem.instance.FindFloor(destination, out _))
                return;
            // Clearing the flag and timer ends the waiting state; ResetCloth then resets the
            // character's cloth.
            __instance.m_teleporting = false;
            __instance.m_teleportTimer = 0f;
            __instance.ResetCloth();
            Jotunn.Logger.LogWarning($"A teleport into the arena was still waiting for the area to load after {patience:0} s; let it go.");
        }
    }
}

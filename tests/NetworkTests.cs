/*
 * Checks the pseudocoma's named-message exchange between a server and clients built in the test
 * scene. Listen records each message's sender, player id, active flag and payload size, so the
 * tests check both content and wire format. One test drives the server side, the other the client
 * side, including switching to a new NetworkManager singleton.
 */
using System.Collections.Generic;
using BoiledOneMod.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BoiledOneMod.Tests;

public sealed class NetworkTests : Scene
{
    /// <summary>
    /// Clients send Request to the server, and the server sends State out to peers. A peer that
    /// only listens for State sees nothing from a misdirected Request.
    /// </summary>
    const string Request = "aj.boiledone.coma.request.v1", State = "aj.boiledone.coma.state.v1";

    public NetworkTests(Game game) : base(game) { }

    /// <summary>
    /// Returns a fresh manager connected to the given host, so a test can send as that peer and
    /// read its LocalClientId.
    /// </summary>
    static NetworkManager Join(NetworkManager host)
    {
        var client = new GameObject("Client").AddComponent<NetworkManager>();
        client.StartClient(host);
        return client;
    }

    /// <summary>
    /// The list fills later, as the handler runs for each arriving message, so callers keep the
    /// reference and assert on it after sending.
    /// </summary>
    static List<(ulong Sender, ulong Player, bool Active, bool NineBytes)> Listen(NetworkManager peer, string message)
    {
        var received = new List<(ulong, ulong, bool, bool)>();
        peer.CustomMessagingManager.RegisterNamedMessageHandler(message, (sender, reader) =>
        {
            // True only when exactly 9 bytes remain: an 8-byte ulong player id plus a 1-byte bool.
            // A longer or shorter payload records false.
            bool nine = reader.TryBeginRead(9) && !reader.TryBeginRead(10);
            reader.ReadValueSafe(out ulong player);
            reader.ReadValueSafe(out bool active);
            received.Add((sender, player, active, nine));
        });
        return received;
    }

    [Fact]
    public void ServerAcceptsARequestOnlyFromTheControllingClientAndRelaysIt()
    {
        Host.MakePlayer(0, true);
        NetworkManager client = Join(Game.Network), other = Join(Game.Network);
        var player = Host.MakePlayer(1, false);
        var otherPlayer = Host.MakePlayer(2, false);
        // Ties each player to a different client, so the server can tell whether a request's
        // sender controls the player it names.
        player.actualClientId = client.LocalClientId;
        otherPlayer.actualClientId = other.LocalClientId;
        var relayed = Listen(other, State);
        Host.Run(0.1f);

        // Three sends are rejected: another client's player, a missing active flag, and a State
        // message aimed at the server.
        Send(client, Request, NetworkManager.ServerClientId, otherPlayer.playerClientId, true);
        Send(client, Request, NetworkManager.ServerClientId, player.playerClientId, null);
        Send(client, State, NetworkManager.ServerClientId, player.playerClientId, true);
        Assert.False(ComaManager.Has(player) || ComaManager.Has(otherPlayer));
        Assert.Empty(relayed);

        // The valid request is relayed to the other client with the server as sender and a
        // nine-byte payload.
        Send(client, Request, NetworkManager.ServerClientId, player.playerClientId, true);
        Assert.True(ComaManager.Has(player));
        Assert.Equal(new[] { (NetworkManager.ServerClientId, player.playerClientId, true, true) }, relayed);
        // The coma still holds after 34.5 s and has ended by 35.5 s.
        Host.Run(34.5f);
        Assert.True(ComaManager.Has(player));
        Host.Run(1);
        Assert.False(ComaManager.Has(player));
    }

    [Fact]
    public void ClientSendsItsComaToTheServerTakesStateOnlyFromItAndFollowsANewManager()
    {
        var server = new GameObject("Server").AddComponent<NetworkManager>();
        server.StartHost();
        NetworkManager client = Join(server), other = Join(server);
        // Makes this client the manager the mod's code acts through, so the ghost collision below
        // is handled as that client.
        client.SetSingleton();
        var requests = Listen(server, Request);
        var player = Host.MakePlayer(client.LocalClientId, true);
        var serverPlayer = Host.MakePlayer(0, false);
        var girl = Host.SpawnGhost(player, Vector3.zero);
        Host.Run(0.1f);

        girl.OnCollideWithPlayer(player.thisController);
        // State from a non-server peer is ignored, while the same message from the server applies.
        Send(other, State, client.LocalClientId, serverPlayer.playerClientId, true);
        Assert.False(ComaManager.Has(serverPlayer));
        Send(server, State, client.LocalClientId, serverPlayer.playerClientId, true);
        Assert.True(ComaManager.Has(serverPlayer));
        // Reviving sends a second request with active false, after the true one from the
        // collision.
        StartOfRound.Instance.ReviveDeadPlayers();
        Assert.Equal(new[] { (client.LocalClientId, player.playerClientId, true, true), (client.LocalClientId, player.playerClientId, false, true) }, requests);

        girl.OnCollideWithPlayer(player.thisController);
        // Shutting down the client's manager must release the ghost and clear the coma.
        client.Shutdown();
        Host.Run(0.1f);
        Assert.False(ComaManager.Holds(girl) || ComaManager.Has(player));

        // After switching back to the game's manager, requests reaching it are accepted again.
        Game.Network.SetSingleton();
        Host.Run(0.1f);
        var joined = Join(Game.Network);
        serverPlayer.actualClientId = joined.LocalClientId;
        Send(joined, Request, NetworkManager.ServerClientId, serverPlayer.playerClientId, true);
        Assert.True(ComaManager.Has(serverPlayer));
    }
}

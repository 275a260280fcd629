// Stand-in for the game's own classes, which cannot run here: PlayerHandler with the host's kick
// and each player's character (muted or not) and player object (hidden when its GameObject is
// inactive). Spawning a character when a player joins is the example's part (stubs/Host).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public sealed class CharacterData
{
    public bool isMuted;
}

public sealed class Character : MonoBehaviour
{
    public CharacterData data = new CharacterData();
}

/// <summary>A player's object in the scene; hiding its GameObject hides the player.</summary>
public sealed class PlayerAvatar : MonoBehaviour
{
}

public static class PlayerHandler
{
    private static readonly Dictionary<int, GameObject> Spawned = new Dictionary<int, GameObject>();

    /// <summary>The host's kick: that player's client is told to leave the room.</summary>
    public static void Kick(int actorNumber)
    {
        var p = PhotonNetwork.IsMasterClient ? PhotonNetwork.CurrentRoom.GetPlayer(actorNumber) : null;
        if (p == null || p.IsLocal) return;
        System.Console.WriteLine("[Game] PlayerHandler.Kick: " + p.NickName + " (actor " + actorNumber + ")");
        p.RequestLeave();
    }

    /// <summary>A new character and player object for a player who joined.</summary>
    public static void Spawn(Photon.Realtime.Player player)
    {
        if (Spawned.TryGetValue(player.ActorNumber, out var old)) Object.Destroy(old);
        var go = new GameObject("Player " + player.NickName);
        go.AddComponent<Character>();
        go.AddComponent<PlayerAvatar>();
        Spawned[player.ActorNumber] = go;
    }

    public static Character GetPlayerCharacter(Photon.Realtime.Player player)
    {
        return player != null && Spawned.TryGetValue(player.ActorNumber, out var go) ? go.GetComponent<Character>() : null;
    }

    public static PlayerAvatar GetPlayer(Photon.Realtime.Player player)
    {
        return player != null && Spawned.TryGetValue(player.ActorNumber, out var go) ? go.GetComponent<PlayerAvatar>() : null;
    }
}

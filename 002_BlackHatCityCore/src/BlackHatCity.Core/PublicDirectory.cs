/*
 * Builds and recognises the fixed public part of the simulated network: two firms, each placed in
 * the world graph as a website node and a gateway node keyed by IP, plus a workstation node for
 * each player. Node ids are colon-separated strings under a shared world prefix, so the prefix and
 * suffix tests classify a node, and FirmOf maps a firm node back to its entry. Install leaves any
 * IP already in the graph untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlackHatCity.Core;

public sealed record PlayCue(string Label, string Command, string? OpenApp, bool Disabled, string Hint, string Status);

public static class PublicDirectory
{
    /// <summary>
    /// One firm's entry; WebIp and GatewayIp become the keys of its two nodes, and a null JobId
    /// means the website offers no job command.
    /// </summary>
    public sealed record FirmContact(
        string Slug, string Name, string Domain, string Sector,
        string WebIp, string GatewayIp, string? JobId, string Brief);

    public const string LayerPublic = "Public";
    public const string LayerOwn    = "Own";
    public const string LayerOperation = "Operation";
    public const string LayerRevier = "Revier";

    /// <summary>
    /// The firm, revier and PC prefixes all begin with this one, so IsWorldId is true for every id
    /// built with them, including own PC ids.
    /// </summary>
    public const string WorldPrefix = "world:";
    public const string FirmPrefix  = "world:firm:";
    public const string RevierPrefix = "world:revier:";
    public const string PcPrefix    = "world:pc:";
    public const string Nightschool = "nightschool";
    public const string Datalink    = "datalink";

    /// <summary>
    /// FirmOf matches against these slugs; each slug yields ids such as world:firm:nightschool:web
    /// and world:firm:nightschool:gateway.
    /// </summary>
    public static readonly FirmContact[] Firms =
    {
        new(Nightschool, "Nightschool Collective", "nightschool.net", "Nachbarschaftsnetz",
            WebIp: "198.51.100.10", GatewayIp: "198.51.100.5", JobId: "mesh",
            Brief: "Öffentliches Kollektiv. Die Website nennt den erlaubten Auftrag Blinde Leitungen; das Mitarbeiter-Gateway ist der VPN-/Terminal-Einstieg, nicht das Intranet."),
        new(Datalink, "Datalink Systems", "datalink-systems.net", "IT-Dienstleister",
            WebIp: "203.0.113.10", GatewayIp: "203.0.113.5", JobId: null,
            Brief: "Öffentlicher IT-Dienstleister. Website und Mitarbeiter-Portal sind auffindbar; ein Intranet-Auftrag folgt später."),
    };

    public static bool IsWorldId(string id) => id.StartsWith(WorldPrefix, StringComparison.Ordinal);
    public static bool IsPublicId(string id) => id.StartsWith(FirmPrefix, StringComparison.Ordinal);
    public static bool IsRevierPublicId(string id) => id.StartsWith(RevierPrefix, StringComparison.Ordinal);
    public static bool IsOwnPcId(string id) => id.StartsWith(PcPrefix, StringComparison.Ordinal);
    /// <summary>
    /// The suffix tests look only at the end of the id, so on their own they do not prove a firm
    /// node; pair them with IsPublicId where that matters.
    /// </summary>
    public static bool IsWebsite(string id) => id.EndsWith(":web", StringComparison.Ordinal);
    public static bool IsGateway(string id) => id.EndsWith(":gateway", StringComparison.Ordinal);

    public static string OwnPcId(string playerId) => PcPrefix + playerId;

    public static string WebId(string slug) => FirmPrefix + slug + ":web";
    public static string GatewayId(string slug) => FirmPrefix + slug + ":gateway";

    public static FirmContact? FirmOf(string nodeId)
    {
        if (!IsPublicId(nodeId)) return null;
        // Takes the segment right after the firm prefix, so world:firm:datalink:gateway gives
        // datalink; an unknown slug makes FirstOrDefault return null.
        var slug = nodeId[FirmPrefix.Length..].Split(':')[0];
        return Firms.FirstOrDefault(f => f.Slug == slug);
    }

    public static IEnumerable<NetworkNode> WorldNodes(World world) => world.Nodes.Values.Where(n => IsWorldId(n.Id));

    /// <summary>
    /// Instance nodes lie outside the world prefix and are not internal per RevierCatalog, so the
    /// shared firm nodes and the own PC nodes are never counted here.
    /// </summary>
    public static IEnumerable<NetworkNode> InstanceNodes(World world)
        => world.Nodes.Values.Where(n => !IsWorldId(n.Id) && !RevierCatalog.IsInternal(n.Id));

    public static int InstanceCount(World world) => InstanceNodes(world).Count();

    /// <summary>Private Adresse des Spieler-PCs im simulierten Netz. Fest je Spielername.</summary>
    public static string OwnPcIp(string playerId)
    {
        // Hashes the player id with FNV-1a, so the same name always gets the same address;
        // different names can still collide.
        uint h = 2166136261; // FNV-1a 32 Bit
        foreach (var ch in playerId) { unchecked { h = (h ^ ch) * 16777619u; } }
        // Masking with 0xFFFE keeps the low 16 bits with bit 0 cleared, and adding 1 makes v odd,
        // from 1 to 65535, so the last octet is never 0; for example, a masked value of 258 gives
        // v 259 and the address 10.8.1.3.
        int v = (int)(h & 0xFFFE) + 1; // 1..65535
        return $"10.8.{v / 256}.{v % 256}";
    }

    /// <summary>Legt die Firmen-Sonderknoten im Weltgraph an, falls noch nicht vorhanden.</summary>
    public static void Install(World world)
    {
        // Place skips any IP already present, so calling Install again adds nothing, and a node
        // already on a firm IP is kept in place of the firm node.
        foreach (var firm in Firms)
        {
            Place(world, CreateWebsite(firm));
            Place(world, CreateGateway(firm));
        }
    }

    /// <summary>Der Spieler-PC. Nur für den zur Instanz gehörenden Spieler; im geteilten Netz absichtlich verborgen.</summary>
    public static NetworkNode CreateOwnPc(Player player)
    {
        // The address comes from OwnPcIp and the id from OwnPcId, both derived from player.Id,
        // while the display name and company use the alias.
        var pc = new NetworkNode(OwnPcIp(player.Id), player.Alias + " / Rechner", NodeKind.Workstation, 1, false, OwnPcId(player.Id))
        {
            Description = "Dein simulierter Rechner. Weder der reale PC noch eine Freigabe deines Lagers.",
            Company = player.Alias,
            Role = "Spieler-PC",
            IsPublic = false,
            HasLogging = false,
        };
        pc.Ports.Add(new Port(22, "ssh", true, false));
        pc.Grant(player.Id, "own", 0L);
        return pc;
    }

    public static NetworkNode CreateWebsite(FirmContact firm)
    {
        var web = new NetworkNode(firm.WebIp, firm.Name + " / Website", NodeKind.Server, 1, false, WebId(firm.Slug))
        {
            Description = firm.Brief + (firm.JobId != null ? $" Auftrag annehmen: op start {firm.JobId}." : ""),
            Company = firm.Name,
            Role = "Website",
            IsPublic = true,
            HasLogging = false,
            InDirectory = true,
        };
        web.Ports.Add(new Port(80, "http", true, false));
        web.Admins.Add(new AdminContact("Pressestelle", "info@" + firm.Domain, "Public Relations"));
        web.Files.Add(new SimFile("index.txt", 1, FileKind.Data, false, 0, firm.Brief, null));
        return web;
    }

    public static NetworkNode CreateGateway(FirmContact firm)
    {
        var gw = new NetworkNode(firm.GatewayIp, firm.Name + " / Mitarbeiter-Gateway", NodeKind.Proxy, 1, false, GatewayId(firm.Slug))
        {
            Description = "Simulierter VPN-/Terminal-Einstieg für Mitarbeiter. Ohne autorisierten Auftrag kein Tunnel ins Intranet. " +
                          "Ein Zugang hier ist kein Vollscan.",
            Company = firm.Name,
            Role = "Gateway",
            IsPublic = true,
            HasLogging = false,
            InDirectory = true,
        };
        gw.Ports.Add(new Port(443, "vpn", true, false));
        gw.Ports.Add(new Port(22, "ssh", true, true));
        return gw;
    }

    private static void Place(World world, NetworkNode node)
    {
        // Existing entries win, and the check is on IP, not node id, so a different node on the
        // same address blocks placement without any signal.
        if (world.Nodes.ContainsKey(node.Ip)) return;
        world.Nodes[node.Ip] = node;
    }
}

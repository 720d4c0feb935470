/*
 * Defines the fixed list of shallow Aqua maps as data: each entry gives ids, display names, a
 * water surface height, a seed, a layout of blocks, optional vents and four spawn points. Blocks
 * are written with small factory helpers that all build AquaBlock values from style, position,
 * size, radius and rotation. The static constructor then rewrites each map's block list. It turns
 * every seabed block made by Floor into the sand spans returned by DeepMapData.SandSpan and moves
 * those spans ahead of the other blocks. Any code reading Maps therefore sees only the rewritten
 * layouts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Maps.Aqua;

/// <summary>
/// 15 sig su haritasinin tanimlari. Taban bloklari statik kurucuda kum seritlerine acilir.
/// </summary>
internal static class AquaMapData
{
    private const AquaStyle Coral = AquaStyle.Coral, Sand = AquaStyle.Sand,
                            Moss = AquaStyle.Moss, Wreck = AquaStyle.Wreck;

    /// <summary>
    /// Array order is part of the level numbering. AquaMaps.All places these entries before the
    /// deep maps, so an entry's index here becomes its map index and, through LevelOf, its level
    /// number; inserting or reordering entries shifts every later level. Each entry starts with one
    /// or two Floor blocks. Maps such as rocky_cove, bubble_factory, trench and island_hop use two
    /// Floors with a gap between them; rocky_cove, for example, leaves x from -6.5 to 6.5 open.
    /// </summary>
    public static readonly AquaMapDef[] Maps =
    {
        new AquaMapDef
        {
            // Surface differs widely between entries, from -6 to 9, and only the tide entry sets
            // Tide and TidePeriod. Blocks, Spawns and Vents share one coordinate frame. Every
            // vent's y equals its map's Floor top, for example -17 here, -16 in rocky_cove and -14
            // in trench. Each spawn sits a few units above a platform, such as (-15, 13.8) over
            // the Cap at (-15, 10) with radius 2.2.
            Id = "coral_garden", Name = "Mercan Bahçesi", NameEn = "Coral Garden", Surface = 2, Seed = 101,
            Blocks = new[]
            {
                Floor(-70, 70, -17),
                Cap(AquaStyle.Coral, -20, -6.5f, 4f, 2.2f),       // mercan adalari
                Cap(AquaStyle.Coral,  20, -6.5f, 4f, 2.2f),
                Cap(AquaStyle.Coral,   0,  2.4f, 7f, 2.4f),
                Cap(AquaStyle.Coral, -15, 10.0f, 3.2f, 2.2f),
                Cap(AquaStyle.Coral,  15, 10.0f, 3.2f, 2.2f),
                Ball(AquaStyle.Coral, 0, 17f, 2.4f),
                Ball(AquaStyle.Coral, -33, -11.5f, 2.8f),
                Ball(AquaStyle.Coral,  33, -11.5f, 2.8f),
                Cap(AquaStyle.Moss, -32, 3f, 3f, 2.2f),
                Cap(AquaStyle.Moss,  32, 3f, 3f, 2.2f),
            },
            Vents = new[]
            {
                new AquaVent(-9, -17),
                new AquaVent( 9, -17),
            },
            Spawns = new[]
            {
                new Vector2(-15, 13.8f), new Vector2(15, 13.8f),
                new Vector2(-32,  6.8f), new Vector2( 32,  6.8f),
            },
        },
        new AquaMapDef
        {
            Id = "shipwreck", Name = "Batık Gemi", NameEn = "Shipwreck", Surface = 4, Seed = 202,
            Blocks = new[]
            {
                Floor(-70, 70, -17),
                Hull(-2.6f, -13.9f, 13.6f, 0.42f, 0.5f),        // omurga
                Hull(14.9f, -11.9f, 2.4f, 0.38f, 0.5f, 22f),    // kıç yükselişi
                Hull(-21.9f, -8.6f, 0.42f, 3.7f, 0.5f, -5f),    // direk
                Hull(-9.4f, -7.5f, 8.4f, 0.34f, 0.5f),          // güverte
                Hull(-11f, -1.4f, 8.7f, 0.36f, 0.5f), Hull(11.4f, -1.9f, 5f, 0.36f, 0.5f, -5f),
                Hull(-18.4f, 3.9f, 4.6f, 0.36f, 0.5f), Hull(20.6f, 1.8f, 2.9f, 0.34f, 0.5f, -4f),
                Hull(4.5f, 6.1f, 0.22f, 5.1f, 0.34f, 0f), Hull(4.5f, 12.9f, 2.5f, 0.3f, 0.5f),
                Ball(AquaStyle.Coral, -33, -12f, 3.2f),
                Cap(AquaStyle.Coral, 34, -12.4f, 3f, 2.4f, 10f),
                Cap(AquaStyle.Sand, -36, 6.5f, 4f, 2.2f),
                Cap(AquaStyle.Sand,  36, 7.5f, 4f, 2.2f),
            },
            Vents = new[] { new AquaVent(-28, -17), new AquaVent(28, -17) },
            Spawns = new[]
            {
                new Vector2(-36,10.5f), new Vector2(36,11.5f),
                new Vector2(4.5f,17.5f), new Vector2(11.4f,2.5f),
            },
        },
        new AquaMapDef
        {
            Id = "sand_islands", Name = "Kum Adaları", NameEn = "Sand Islands", Surface = -4, Seed = 303,
            Blocks = new[]
            {
                Floor(-70, 70, -17),
                Box(AquaStyle.Sand, -25, -4.6f, 6f, 1.4f, 2.4f),       // alçak düz adalar
                Box(AquaStyle.Sand,   0, -3.4f, 7f, 1.8f, 2.6f),
                Box(AquaStyle.Sand,  25, -4.6f, 6f, 1.4f, 2.4f),
                Cap(AquaStyle.Sand, -13, 6.0f, 4f, 2f),
                Cap(AquaStyle.Sand,  13, 6.0f, 4f, 2f),
                Cap(AquaStyle.Sand,   0, 13.5f, 5f, 2f),
                Ball(AquaStyle.Coral, -36,  7f, 2.2f),
                Ball(AquaStyle.Coral,  36,  7f, 2.2f),
                Ball(AquaStyle.Moss,  -12, -12.5f, 2.6f),
                Ball(AquaStyle.Moss,   12, -12.5f, 2.6f),
            },
            Spawns = new[]
            {
                new Vector2(-25, 2.5f), new Vector2(25, 2.5f),
                new Vector2(-13, 10.0f), new Vector2(13, 10.0f),
            },
        },
        new AquaMapDef
        {
            Id = "kelp_forest", Name = "Yosun Ormanı", NameEn = "Kelp Forest", Surface = 7, Seed = 404,
            Blocks = new[]
            {
                Floor(-70, 70, -17),
                Box(AquaStyle.Moss, -24, -6.4f, 1.6f, 8.2f, 1.6f),
                Box(AquaStyle.Moss,   0, -3.0f, 1.8f, 11.0f, 1.8f),
                Box(AquaStyle.Moss,  24, -6.4f, 1.6f, 8.2f, 1.6f),
                Cap(AquaStyle.Moss, -12,  1f, 3f, 2f), Cap(AquaStyle.Moss, 12,  1f, 3f, 2f),
                Cap(AquaStyle.Moss, -12, -10f, 3f, 2f), Cap(AquaStyle.Moss, 12, -10f, 3f, 2f),
                Cap(AquaStyle.Moss, -36,  9f, 3f, 2f), Cap(AquaStyle.Moss,  36,  9f, 3f, 2f),
                Cap(AquaStyle.Coral, -12, 13.5f, 3.5f, 2f),
                Cap(AquaStyle.Coral,  12, 13.5f, 3.5f, 2f),
            },
            Vents = new[] { new AquaVent(-36, -17), new AquaVent(36, -17) },
            Spawns = new[]
            {
                new Vector2(-12, 17.5f), new Vector2(12, 17.5f),
                new Vector2(-36, 13.0f), new Vector2(36, 13.0f),
            },
        },
        new AquaMapDef
        {
            Id = "lagoon", Name = "Lagün", NameEn = "Lagoon", Surface = 1, Seed = 505,
            Blocks = new[]
            {
                Floor(-70, 70, -15),                              // sığ taban
                Box(AquaStyle.Coral, -31, 0.2f, 4f, 1.6f, 2.2f),
                Box(AquaStyle.Coral,  31, 0.2f, 4f, 1.6f, 2.2f),
                Ball(AquaStyle.Sand,   0, 1.2f, 3.6f),
                Cap(AquaStyle.Coral, -15, 8.6f, 3.5f, 2f),
                Cap(AquaStyle.Coral,  15, 8.6f, 3.5f, 2f),
                Cap(AquaStyle.Sand,    0, 15.5f, 4.5f, 2f),
                Cap(AquaStyle.Moss, -17, -6f, 3f, 1.8f),
                Cap(AquaStyle.Moss,  17, -6f, 3f, 1.8f),
            },
            Spawns = new[]
            {
                new Vector2(-31, 7f), new Vector2(31, 7f),
                new Vector2(-15, 12.5f), new Vector2(15, 12.5f),
            },
        },
        new AquaMapDef
        {
            Id = "tide", Name = "Gelgit", NameEn = "Tide", Surface = -2, Tide = 5f, TidePeriod = 26f, Seed = 606,
            Blocks = new[]
            {
                Floor(-70, 70, -17),
                Box(AquaStyle.Sand, -26, -6f, 6f, 1f, 2f),        // sol yarım ada
                Box(AquaStyle.Sand,  26, -6f, 6f, 1f, 2f),        // sağ yarım ada
                Box(AquaStyle.Sand,   0, -1f, 7f, 1f, 2f),        // orta ada
                Cap(AquaStyle.Sand, -14, 6.5f, 3.5f, 2f),
                Cap(AquaStyle.Sand,  14, 6.5f, 3.5f, 2f),
                Cap(AquaStyle.Coral, 0, 13f, 4f, 2f),
                Ball(AquaStyle.Moss, -37,  3f, 2.4f),
                Ball(AquaStyle.Moss,  37,  3f, 2.4f),
                Cap(AquaStyle.Moss, -12, -12f, 3f, 1.8f),
                Cap(AquaStyle.Moss,  12, -12f, 3f, 1.8f),
            },
            Spawns = new[]
            {
                new Vector2(-26, -1f), new Vector2(26, -1f),
                new Vector2(-14, 10.5f), new Vector2(14, 10.5f),
            },
        },
        new AquaMapDef
        {
            Id = "rocky_cove", Name = "Kayalık Koy", NameEn = "Rocky Cove", Surface = 3, Seed = 707,
            Blocks = new[]
            {
                Floor(-70, -6.5f, -16),                           // kayalar arasında yarık
                Floor( 6.5f, 70,  -16),
                Ball(AquaStyle.Moss, -27, -6.5f, 4.2f),           // sol taş
                Ball(AquaStyle.Moss,  28, -7.5f, 3.8f),           // sağ taş
                Ball(AquaStyle.Moss,  -8,  3.6f, 2.8f),
                Ball(AquaStyle.Moss,   9,  1.8f, 2.6f),
                Ball(AquaStyle.Moss,   0,  13f, 2.4f),
                Ball(AquaStyle.Coral, -20, 10.5f, 2.2f),
                Ball(AquaStyle.Coral,  20, 10.5f, 2.2f),
                Ball(AquaStyle.Moss, -38,  5f, 2.6f),
                Ball(AquaStyle.Moss,  38,  5f, 2.6f),
                Cap(AquaStyle.Sand, 0, -9.5f, 3f, 1.8f),
            },
            Vents = new[]
            {
                new AquaVent(-16, -16),
                new AquaVent( 17, -16),
            },
            Spawns = new[]
            {
                new Vector2(-20, 14.0f), new Vector2(20, 14.0f),
                new Vector2(-38, 9f), new Vector2(38, 9f),
            },
        },
        new AquaMapDef
        {
            Id = "reef_stairs", Name = "Resif Merdiveni", NameEn = "Reef Stairs", Surface = 4, Seed = 808,
            Blocks = new[]
            {
                Floor(-70, 70, -17),
                Cap(AquaStyle.Coral, -34, -12f, 3f, 1.8f), Cap(AquaStyle.Coral, -26, -7.2f, 3f, 1.8f),
                Cap(AquaStyle.Coral, -18, -2.4f, 3f, 1.8f), Cap(AquaStyle.Coral, -10, 2.4f, 3f, 1.8f),
                Cap(AquaStyle.Coral,  34, -12f, 3f, 1.8f), Cap(AquaStyle.Coral,  26, -7.2f, 3f, 1.8f),
                Cap(AquaStyle.Coral,  18, -2.4f, 3f, 1.8f), Cap(AquaStyle.Coral,  10, 2.4f, 3f, 1.8f),
                Cap(AquaStyle.Sand,   0, 7.6f, 4f, 2f),           // orta kum köprüsü
                Cap(AquaStyle.Sand, -15, 12.6f, 3f, 1.8f), Cap(AquaStyle.Sand, 15, 12.6f, 3f, 1.8f),
                Ball(AquaStyle.Coral,   0, 18f, 2.2f),
            },
            Spawns = new[]
            {
                new Vector2(-15,16f), new Vector2(15,16f),
                new Vector2(0, 11.5f), new Vector2(0, 22f),
            },
        },
        new AquaMapDef
        {
            Id = "bubble_factory", Name = "Kabarcık Fabrikası", NameEn = "Bubble Factory", Surface = 5, Seed = 909,
            Blocks = new[]
            {
                Floor(-70, -12f, -17), Floor(12f, 70, -17),
                Cap(AquaStyle.Wreck, -25, -4f, 3.4f, 1.1f), Cap(AquaStyle.Wreck, 25, -4f, 3.4f, 1.1f),
                Box(AquaStyle.Wreck, 0, -6f, 4.4f, 0.5f, 1f),            // vana kapağı köprüsü
                Cap(AquaStyle.Coral, -12, 7f, 3f, 2f), Cap(AquaStyle.Coral, 12, 7f, 3f, 2f),
                Cap(AquaStyle.Coral,   0, 13f, 3.5f, 2f),
                Ball(AquaStyle.Sand, -34, 9.5f, 2.2f), Ball(AquaStyle.Sand, 34, 9.5f, 2.2f),
            },
            Vents = new[]
            {
                new AquaVent(-33, -17), new AquaVent(-19, -17),
                new AquaVent( 19, -17), new AquaVent( 33, -17),
            },
            Spawns = new[]
            {
                new Vector2(-12, 10.5f), new Vector2(12, 10.5f),
                new Vector2(-34,13.5f), new Vector2(34,13.5f),
            },
        },
        new AquaMapDef
        {
            Id = "trench", Name = "Derin Çukur", NameEn = "The Trench", Surface = 2, Seed = 1010,
            Blocks = new[]
            {
                Floor(-70, -13.4f, -14), Floor(13.4f, 70, -14),
                Box(AquaStyle.Moss, -10.2f, -8.6f, 1.2f, 4.6f, 1.4f),    // çukurun sol duvarı
                Box(AquaStyle.Moss,  10.2f, -8.6f, 1.2f, 4.6f, 1.4f),    // çukurun sağ duvarı
                Cap(AquaStyle.Wreck, 0, -0.6f, 6f, 0.9f),
                Cap(AquaStyle.Coral, -22, 5.4f, 4f, 2f), Cap(AquaStyle.Coral, 22, 5.4f, 4f, 2f),
                Cap(AquaStyle.Coral,  0, 11.5f, 4f, 2f),
                Ball(AquaStyle.Moss, -32, -6f, 2.8f), Ball(AquaStyle.Moss, 32, -6f, 2.8f),
            },
            Vents = new[]
            {
                new AquaVent(-26, -14), new AquaVent(26, -14),
            },
            Spawns = new[]
            {
                new Vector2(-22, 9f), new Vector2(22, 9f),
                new Vector2(0, 15f), new Vector2(0, 4f),
            },
        },
        new AquaMapDef
        {
            Id = "lighthouse", Name = "Deniz Feneri", NameEn = "Lighthouse", Surface = -3, Seed = 1111,
            Blocks = new[]
            {
                Floor(-70, 70, -17),
                Box(AquaStyle.Moss, 0, -4.2f, 2.4f, 9.8f, 1f),    // kule
                Box(AquaStyle.Wreck, 0, 8.8f, 3.8f, 0.4f, 0.9f),
                Ball(AquaStyle.Sand, 0, 13.8f, 1.9f),
                Box(AquaStyle.Moss, -22, -5f, 5f, 1.4f, 2.2f),
                Box(AquaStyle.Moss,  22, -5f, 5f, 1.4f, 2.2f),
                Cap(AquaStyle.Moss, -35, 2f, 3f, 2f), Cap(AquaStyle.Moss, 35, 2f, 3f, 2f),
                Cap(AquaStyle.Sand, -12, 5f, 3f, 1.8f), Cap(AquaStyle.Sand, 12, 5f, 3f, 1.8f),
                Ball(AquaStyle.Coral, -12, -12f, 2.4f), Ball(AquaStyle.Coral, 12, -12f, 2.4f),
            },
            Spawns = new[]
            {
                new Vector2(-22, 1.5f), new Vector2(22, 1.5f),
                new Vector2(-12, 9f), new Vector2(12, 9f),
            },
        },
        new AquaMapDef
        {
            Id = "pier", Name = "İskele", NameEn = "The Pier", Surface = -6, Seed = 1212,
            Blocks = new[]
            {
                Floor(-70, 70, -17),
                Box(AquaStyle.Wreck, -6, -1f, 18f, 0.4f, 0.8f),   // iskele tabliyesi
                Box(AquaStyle.Wreck, -20, -9.4f, 0.6f, 5.2f, 0.6f), // iskele dikmeleri
                Box(AquaStyle.Wreck,  -6, -9.4f, 0.6f, 5.2f, 0.6f),
                Box(AquaStyle.Wreck,   8, -9.4f, 0.6f, 5.2f, 0.6f),
                Box(AquaStyle.Wreck,  27, -5.4f, 4.4f, 0.6f, 1.4f), // iskele ucu
                Cap(AquaStyle.Sand, -14, 7.2f, 3.5f, 2f), Cap(AquaStyle.Sand, 6, 7.2f, 3.5f, 2f),
                Cap(AquaStyle.Coral, 27, 4f, 3f, 2f),
                Ball(AquaStyle.Moss, -35, -4f, 3f),
                Cap(AquaStyle.Coral, -4, 14.5f, 3.5f, 2f),
            },
            Spawns = new[]
            {
                new Vector2(-14, 11f), new Vector2(6, 11f),
                new Vector2(27, 8f), new Vector2(-2, 2f),
            },
        },
        new AquaMapDef
        {
            Id = "coral_arches", Name = "Mercan Kemerleri", NameEn = "Coral Arches", Surface = 3, Seed = 1313,
            Blocks = new[]
            {
                Floor(-70, 70, -17),
                Cap(AquaStyle.Coral, -22.5f, -6.5f, 6f, 1.6f, 60f),  // sol kemer
                Cap(AquaStyle.Coral, -12f, -6.5f, 6f, 1.6f, -60f),
                Ball(AquaStyle.Coral, -17.25f, 2.8f, 1.8f),
                Cap(AquaStyle.Coral, 12f, -6.5f, 6f, 1.6f, 60f),     // sağ kemer
                Cap(AquaStyle.Coral, 22.5f, -6.5f, 6f, 1.6f, -60f),
                Ball(AquaStyle.Coral, 17.25f, 2.8f, 1.8f),
                Cap(AquaStyle.Sand, 0, 7f, 4f, 2f),
                Cap(AquaStyle.Moss, 0, -10.5f, 4f, 1.8f),
                Cap(AquaStyle.Coral, -10f, 13f, 3f, 1.8f), Cap(AquaStyle.Coral, 10f, 13f, 3f, 1.8f),
                Ball(AquaStyle.Moss, -37, 4f, 2.6f),
                Ball(AquaStyle.Moss,  37, 4f, 2.6f),
            },
            Vents = new[]
            {
                new AquaVent(-32, -17),
                new AquaVent( 32, -17),
            },
            Spawns = new[]
            {
                new Vector2(-10, 16.5f), new Vector2(10, 16.5f),
                new Vector2(-17.25f, 6.5f), new Vector2(17.25f, 6.5f),
            },
        },
        new AquaMapDef
        {
            Id = "sunken_city", Name = "Batık Şehir", NameEn = "Sunken City", Surface = 9, Seed = 1414,
            Blocks = new[]
            {
                Floor(-70, 70, -17),
                Box(AquaStyle.Sand, -26, -10.2f, 2.6f, 5f, 0.6f),   // binalar
                Box(AquaStyle.Sand,  26, -10.2f, 2.6f, 5f, 0.6f),
                Box(AquaStyle.Sand, -26, -1.8f, 6.4f, 0.9f, 0.6f),  // çatılar
                Box(AquaStyle.Sand,  26, -1.8f, 6.4f, 0.9f, 0.6f),
                Box(AquaStyle.Sand,   0, -6.4f, 1.6f, 4.2f, 0.5f),
                Box(AquaStyle.Sand,   0, 2f, 8.5f, 0.9f, 0.6f),     // merkez çatı
                Box(AquaStyle.Sand, -12, -14.2f, 4f, 1f, 0.5f, 12f),
                Box(AquaStyle.Sand, -14, 11f, 4.4f, 0.7f, 0.7f),
                Box(AquaStyle.Sand,  14, 11f, 4.4f, 0.7f, 0.7f),
                Box(AquaStyle.Coral, 0, 16.5f, 3.2f, 0.7f, 1f),
                Box(AquaStyle.Sand, -39, 7f, 2.4f, 0.7f, 0.7f), Box(AquaStyle.Sand, 39, 7f, 2.4f, 0.7f, 0.7f),
            },
            Vents = new[]
            {
                new AquaVent(-36, -17),
                new AquaVent( 15, -17),
            },
            Spawns = new[]
            {
                new Vector2(-14, 14f), new Vector2(14, 14f),
                new Vector2(0, 20f), new Vector2(0, 5.5f),
            },
        },
        new AquaMapDef
        {
            Id = "island_hop", Name = "Ada Turu", NameEn = "Island Hop", Surface = 0, Seed = 1515,
            Blocks = new[]
            {
                Floor(-70, -22, -16), Floor(22, 70, -16),
                Ball(AquaStyle.Sand, -16, -0.4f, 3f),             // sol ada
                Ball(AquaStyle.Sand,   0, 0.6f, 3.4f),            // orta büyük ada
                Ball(AquaStyle.Sand,  16, -0.4f, 3f),             // sag ada
                Ball(AquaStyle.Sand, -31, 0f, 2.8f),
                Ball(AquaStyle.Sand,  31, 0f, 2.8f),
                Cap(AquaStyle.Wreck, -8, 8f, 3.2f, 0.9f, 10f),
                Cap(AquaStyle.Wreck, 8, 8f, 3.2f, 0.9f, -10f),
                Cap(AquaStyle.Wreck, 0, 14f, 3.6f, 0.9f),
                Ball(AquaStyle.Coral, -31, -11f, 2.4f),
                Ball(AquaStyle.Coral,  31, -11f, 2.4f),
            },
            Spawns = new[]
            {
                new Vector2(-16, 4f), new Vector2(16, 4f),
                new Vector2(-31, 4.3f), new Vector2(31, 4.3f),
            },
        },
    };

    /// <summary>
    /// C# runs static field initializers and then this constructor before the first access to any
    /// static member. So Maps is already built when the loop starts, and no outside reader can see
    /// the unexpanded Floor blocks.
    /// </summary>
    static AquaMapData()
    {
        // Taban bloklari kum seritlerine acilir ve listenin basina alinir.
        foreach (var map in Maps)
        {
            // Two lists keep the split stable: seabed spans collect here, and every other block
            // keeps its written order in the second list.
            var seabed = new List<AquaBlock>();
            var rest = new List<AquaBlock>();
            // Each block is examined once, and only the Seabed style produced by Floor is
            // expanded.
            foreach (var block in map.Blocks)
            {
                // The floor extent is recovered by undoing Floor's arithmetic. Floor(x0, x1, top)
                // stores X=(x0+x1)/2, Y=top-3.2, W=(x1-x0)/2-1.6 and H=R=1.6. For Floor(-70, 70,
                // -17) that gives X=0, Y=-20.2 and W=68.4, so X-W-R=-70, X+W+R=70 and Y+H+R=-17,
                // which are exactly the original arguments. Changing Floor's offsets without
                // changing this formula would shift the seabed.
                if (block.Style == AquaStyle.Seabed)
                    seabed.AddRange(DeepMapData.SandSpan(block.X - block.W - block.R, block.X + block.W + block.R, block.Y + block.H + block.R));
                else
                    rest.Add(block);
            }
            // Seabed spans go to the front of the array, followed by the remaining blocks in their
            // original order.
            seabed.AddRange(rest);
            // map is a reference to the shared definition, so the new array is what AquaMaps.All
            // and every later reader sees.
            map.Blocks = seabed.ToArray();
        }
    }

    /// <summary>
    /// Height is a fixed 0.01 rather than the caller's value, so a Cap's shape comes from its
    /// half-length along x and its radius r, turned by rot.
    /// </summary>
    private static AquaBlock Cap(AquaStyle s, float x, float y, float halfLen, float r, float rot = 0f)
        => new AquaBlock(s, x, y, halfLen, 0.01f, r, rot);

    /// <summary>
    /// Width, height and radius pass through unchanged; unlike Cap, the caller sets the height.
    /// </summary>
    private static AquaBlock Box(AquaStyle s, float x, float y, float w, float h, float r, float rot = 0f)
        => new AquaBlock(s, x, y, w, h, r, rot);

    /// <summary>
    /// Zero width and height leave only the radius, so the block's extent comes from r alone, with
    /// no rotation.
    /// </summary>
    private static AquaBlock Ball(AquaStyle s, float x, float y, float r)
        => new AquaBlock(s, x, y, 0f, 0f, r, 0f);

    /// <summary>x0..x1 arasinda, ust yuzeyi top olan deniz tabani.</summary>
    private static AquaBlock Floor(float x0, float x1, float top)
        => new AquaBlock(AquaStyle.Seabed, (x0 + x1) * 0.5f, top - 3.2f, (x1 - x0) * 0.5f - 1.6f, 1.6f, 1.6f, 0f);

    private static Vector2 V(float x, float y) => new Vector2(x, y);

    /// <summary>Gemi parcasi: batik gemi 4 derece egik, parca gemi pivotunun yuksekligi etrafinda dondurulur.</summary>
    private static AquaBlock Hull(float x, float y, float w, float h, float r, float rot = 0f)
    {
        // Every Hull piece is rotated as one body by 4 degrees about the point (0, WreckPivot.y).
        // Only y is taken relative to the pivot height, while x is used as given. The standard 2D
        // rotation is applied, and then the pivot height is added back. For a piece at x=10 level
        // with the pivot (dy=0), cos 4°≈0.9976 and sin 4°≈0.0698 give rx≈9.976 and
        // ry≈pivot.y+0.698.
        float tilt = 4f * Mathf.Deg2Rad;
        float dy = y - DeepHulls.WreckPivot.y;
        float rx = x * Mathf.Cos(tilt) - dy * Mathf.Sin(tilt);
        float ry = x * Mathf.Sin(tilt) + dy * Mathf.Cos(tilt) + DeepHulls.WreckPivot.y;
        // The piece's own rotation gets the same 4 added, so its angle follows the tilt applied to
        // its position; the style is always Wreck.
        return new AquaBlock(AquaStyle.Wreck, rx, ry, w, h, r, rot + 4f);
    }
}

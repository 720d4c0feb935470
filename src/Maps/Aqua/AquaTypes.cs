namespace MiraVia.Maps.Aqua
{
    // Abyss and every style after it are deep (AquaArt.IsDeep).
    internal enum AquaStyle { Coral, Moss, Sand, Seabed, Wreck, Abyss, Bone, Rust, Metal, Ruins, Vent, Tentacle, DeepSand, GhostWreck }

    internal enum DecorKind
    {
        Seagrass, Kelp, CoralBranch, SeaFan, Anemone, Starfish, Shell, Barnacles, Sponge, TubeWorms,
        GlowCoral, SeaPen, GlassSponge, BonePile, Crystal, GlowDrip, Lantern
    }

    internal struct DecorPlacement
    {
        public DecorKind Kind;
        public float LocalX, LocalY, LocalRotDeg, Scale;
        public int Seed;
        public bool Underwater, Back;
    }

    internal enum PropKind { Anchor, Barrel, Cannon, Chest, Helmet, Statue, VentMound }

    // Shallow maps keep the default, so the default must not be Abyss.
    internal enum DeepTheme { Mines, Sub, Whale, Smokers, Angler, Kraken, City, Ghost, Station, Abyss }

    internal enum GateState { Sealed, Omen, Drain, Dry }

    internal enum HazardKind { Crabs, Moray, Gas, Chest, Worm, Geyser, Eye, Arm }

    internal enum HazardPhase { Windup, Aim, Strike, Done }
}

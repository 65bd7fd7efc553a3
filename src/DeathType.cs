/*
 * Tomb and Masked deaths are the ones bots may be steered toward for revival, and Tomb uses its
 * own revive distance.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace UltimateRevive
{
    public enum DeathType
    {
        None,
        ClassicBody,
        Masked,
        CadaverBloom,
        Tomb
    }

    // Where a masked enemy came from.
    public enum MaskedOrigin
    {
        Unknown,
        NaturalSpawn,
        ConvertedByMaskItem,
        ConvertedByMaskedEnemy
    }
}

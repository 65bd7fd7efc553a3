using UnityEngine;

namespace UltimateRevive;

/// <summary>
/// Origin metadata added to reclaimed masked mobs so RV can identify them if needed.
/// </summary>
public sealed class MaskedOriginInfo : MonoBehaviour
{
    public MaskedOrigin Origin;
    public float TaggedAt;
    /// <summary>
    /// -1 means no former player is recorded.
    /// </summary>
    public int FormerPlayerClientId = -1;
}

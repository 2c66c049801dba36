/*
 * Asset describing one surface: its footstep clips, its landing clip, and its multipliers for
 * hearing range, volume and movement speed. The values are exposed through read-only properties,
 * and DisplayName falls back to the asset name. In the editor, OnValidate warns when fewer than
 * MinFootstepClips footstep clips are assigned.
 */
using UnityEngine;

/// <summary>
/// Тип поверхности: несколько разных клипов шагов — чтобы бег по одному
/// не превращался в метроном — клип приземления и множители.
/// </summary>
[CreateAssetMenu(fileName = "SurfaceType", menuName = "Game/Surface Type")]
public class SurfaceType : ScriptableObject
{
    /// <summary>Сколько нужно клипов шагов, чтобы шаги не были метрономом.</summary>
    public const int MinFootstepClips = 3;

    [Tooltip("Название для отладки и подписей.")]
    [SerializeField] private string displayName = "Земля";

    [Header("Звуки")]
    [Tooltip("Клипы шагов, не меньше MinFootstepClips.")]
    [SerializeField] private AudioClip[] footstepClips = new AudioClip[0];
    [Tooltip("Клип приземления.")]
    [SerializeField] private AudioClip landingClip;
    [Tooltip("Множитель дальности слышимости шагов и приземления, множитель.")]
    [SerializeField, Min(0f)] private float hearingRangeMultiplier = 1f;
    [Tooltip("Множитель громкости шагов и приземления, множитель.")]
    [SerializeField, Min(0f)] private float volumeMultiplier = 1f;

    [Header("Движение")]
    [Tooltip("Множитель скорости движения по поверхности, множитель. Перемножается с зонами местности (TerrainZone).")]
    [SerializeField, Min(0f)] private float speedMultiplier = 1f;

    /// <summary>
    /// A null or empty displayName yields the asset name, so an asset named "Gravel" with a cleared
    /// field shows "Gravel".
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(displayName) ? name : displayName;
    public AudioClip[] FootstepClips => footstepClips;
    public AudioClip LandingClip => landingClip;
    public float HearingRangeMultiplier => hearingRangeMultiplier;
    public float VolumeMultiplier => volumeMultiplier;
    public float SpeedMultiplier => speedMultiplier;

    private void OnValidate()
    {
        // Only logs a warning and never pads the array; a null array counts as 0 clips, so a
        // surface with 2 clips logs "2, need 3".
        if (footstepClips == null || footstepClips.Length < MinFootstepClips)
        {
            Debug.LogWarning($"[Sound] {name}: клипов шагов {(footstepClips != null ? footstepClips.Length : 0)}, нужно не меньше {MinFootstepClips}.", this);
        }
    }
}

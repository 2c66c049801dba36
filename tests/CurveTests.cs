/*
 * Checks three volume calculations on hand-made objects with no scene. SoundDefinition and
 * VoiceParameters have their distances overwritten from JSON, and the static VoiceLevel meter is
 * given raw samples and levels.
 */
using CyviNia.Voice;
using UnityEngine;
using Xunit;

// Volume curves of sounds and voice, and the voice level meter.
public class CurveTests
{
    [Fact]
    public void Sound_volume_is_full_then_falls_smoothly_to_silence_scaled_by_the_range()
    {
        var sound = ScriptableObject.CreateInstance<SoundDefinition>();
        JsonUtility.FromJsonOverwrite("{\"fullVolumeDistance\":2,\"silenceDistance\":20}", sound);
        Assert.Equal(1f, sound.EvaluateVolume(2f, 1f));
        // Distance 11 lies halfway between 2 and 20, and the volume there is asserted to be one
        // half.
        Assert.Equal(0.5f, sound.EvaluateVolume(11f, 1f), 3);
        Assert.Equal(0f, sound.EvaluateVolume(20f, 1f));
        // The range factor scales both distances: with 1.5, full volume reaches 3 and silence
        // moves to 30, so 25 is still audible.
        Assert.Equal(1f, sound.EvaluateVolume(3f, 1.5f));
        Assert.True(sound.EvaluateVolume(25f, 1.5f) > 0f);
    }

    [Fact]
    public void Voice_volume_uses_its_own_thresholds_and_zero_distances_do_not_divide_by_zero()
    {
        var voice = ScriptableObject.CreateInstance<VoiceParameters>();
        Assert.Equal(1f, voice.EvaluateVolume(10f));
        // The defaults give full volume at 10 and silence by 38, and at their midpoint 24 the
        // volume is one half.
        Assert.Equal(0.5f, voice.EvaluateVolume(24f), 3);
        Assert.Equal(0f, voice.EvaluateVolume(38f));

        JsonUtility.FromJsonOverwrite("{\"fullVolumeDistance\":0,\"silenceDistance\":0}", voice);
        // When both distances are zero, distance zero still yields full volume rather than a
        // division result.
        Assert.Equal(1f, voice.EvaluateVolume(0f));
    }

    [Fact]
    public void Voice_level_maps_rms_to_decibels_and_zero_to_one()
    {
        Assert.Equal(0f, VoiceLevel.Rms(null));
        Assert.Equal(0.5f, VoiceLevel.Rms(new[] { 0.5f, -0.5f }), 5);
        Assert.Equal(-60f, VoiceLevel.ToDb(0f));
        Assert.Equal(-20f, VoiceLevel.ToDb(0.1f), 3);
        // The normalized level maps -60..0 dB onto 0..1. For 0.1: -20 dB gives (-20 + 60) / 60 =
        // 2/3.
        Assert.Equal(2f / 3f, VoiceLevel.ToNormalized(0.1f), 3);
        Assert.Equal(1f, VoiceLevel.ToNormalized(1f));
        // 1e-9 lies below the -60 dB floor, so it clamps to 0.
        Assert.Equal(0f, VoiceLevel.ToNormalized(1e-9f));
    }
}

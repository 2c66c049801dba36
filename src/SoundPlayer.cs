using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Один запрос звука. Значение, не держит ссылок на сцену.</summary>
public struct SoundRequest
{
    public SoundDefinition definition;
    public Vector3 position;
    /// <summary>Если задан — источник живёт на этом Transform и едет с ним.</summary>
    public Transform follow;
    /// <summary>Множитель дальности поверх звука.</summary>
    public float rangeMultiplier;
    public float volumeScale;
    /// <summary>Сид вариаций: одинаковый сид даёт одинаковый выбор клипа и питч — так воспроизводится событие.</summary>
    public int seed;
    /// <summary>Если задан, клип выбирается из этого набора вместо набора звука.</summary>
    public AudioClip[] clips;
    /// <summary>Если задан, выбор клипа не делается — для тестов и точного воспроизведения.</summary>
    public AudioClip clip;

    public static SoundRequest At(SoundDefinition definition, Vector3 position, float rangeMultiplier = 1f)
    {
        return new SoundRequest
        {
            definition = definition,
            position = position,
            rangeMultiplier = rangeMultiplier,
            volumeScale = 1f,
            seed = UnityEngine.Random.Range(1, int.MaxValue),
        };
    }

    public static SoundRequest Following(SoundDefinition definition, Transform follow, float rangeMultiplier = 1f)
    {
        var request = At(definition, follow != null ? follow.position : Vector3.zero, rangeMultiplier);
        request.follow = follow;
        return request;
    }
}

/// <summary>
/// Пул голосов клиента. Звук с дальним вариантом играет двумя источниками с блендом по дистанции
/// до слушателя.
///
/// <para>Пул не привязан к префабу: 3D-источники собираются кодом.</para>
/// </summary>
public sealed class SoundPlayer
{
    private const int InitialVoices = 16;
    private const int MaxVoices = 64;
    private const float ListenerRefreshInterval = 0.5f;

    private readonly Transform root;
    private AudioListener listener;
    private readonly List<Voice> voices = new List<Voice>();
    private readonly Dictionary<AudioClip[], int> lastIndex = new Dictionary<AudioClip[], int>();
    private float listenerRefreshAt = float.NegativeInfinity;

    public SoundPlayer(Transform root)
    {
        this.root = root;
        for (int i = 0; i < InitialVoices; i++)
        {
            voices.Add(CreateVoice());
        }
    }

    /// <summary>Вызывается, когда звук начал играть: звук, точка и дальность тишины.</summary>
    public event Action<SoundDefinition, Vector3, float> Played;

    public int ActiveVoices
    {
        get
        {
            int count = 0;
            foreach (Voice voice in voices)
            {
                if (voice.active)
                {
                    count++;
                }
            }

            return count;
        }
    }

    public bool Play(in SoundRequest request)
    {
        SoundDefinition definition = request.definition;
        if (definition == null)
        {
            return false;
        }

        // Floor of 0.01 keeps distances positive even for a zero or negative multiplier.
        float multiplier = Mathf.Max(0.01f, request.rangeMultiplier);
        Vector3 position = request.follow != null ? request.follow.position : request.position;
        float silenceDistance = definition.SilenceDistance * multiplier;

        // Решение о слышимости принимает хост раньше; здесь только грубая отсечка,
        // чтобы не захватывать голос заранее неслышного источника.
        Transform listenerTransform = GetListener();
        // With no active listener the distance is taken as 0, so the sound is not cut off and
        // plays at full near volume.
        float distance = listenerTransform != null ? Vector3.Distance(listenerTransform.position, position) : 0f;
        if (distance > silenceDistance)
        {
            return false;
        }

        // Clip choice, pitch and volume are all drawn from this one generator in a fixed order, so
        // the same seed gives the same result on every client, except a clip that would repeat that
        // client's last one.
        var random = new System.Random(request.seed);
        AudioClip nearClip = request.clip != null ? request.clip : PickClip(request.clips != null && request.clips.Length > 0 ? request.clips : definition.Clips, random);
        if (nearClip == null)
        {
            return false;
        }

        // Pitch is spread evenly in 1 ± variance, e.g. variance 0.1 gives 0.9 to 1.1.
        float pitch = 1f + ((float)random.NextDouble() * 2f - 1f) * definition.PitchVariance;
        // Volume can only drop: with variance 0.2 it lies between 80% and 100% of the base volume.
        float nearVolume = definition.Volume * Mathf.Max(0f, request.volumeScale)
            * (1f - (float)random.NextDouble() * definition.VolumeVariance);

        Voice voice = Acquire();
        voice.active = true;
        voice.startedAt = Time.time;
        voice.follow = request.follow;
        voice.following = request.follow != null;
        voice.nearVolume = nearVolume;
        voice.hasFar = definition.HasFarVariant;

        Configure(voice.near, definition, multiplier, nearClip, pitch, position);
        if (voice.hasFar)
        {
            AudioClip farClip = PickClip(definition.FarClips, random);
            // A far variant without clips falls back to near-only playback.
            voice.hasFar = farClip != null;
            if (voice.hasFar)
            {
                voice.farVolume = nearVolume;
                voice.farStart = definition.FarStartDistance * multiplier;
                // A width of at least 0.1 avoids dividing by zero in ApplyBlend.
                voice.farWidth = Mathf.Max(0.1f, definition.FarBlendWidth * multiplier);
                Configure(voice.far, definition, multiplier, farClip, pitch, position);
            }
        }

        // The blend is set before Play so the first audible frame already has the right mix.
        ApplyBlend(voice, distance);
        voice.near.Play();
        if (voice.hasFar)
        {
            voice.far.Play();
        }

        Played?.Invoke(definition, position, silenceDistance);
        return true;
    }

    /// <summary>Освобождает отыгравшие голоса и ведёт ведомые источники.</summary>
    public void Tick()
    {
        Transform listenerTransform = GetListener();

        foreach (Voice voice in voices)
        {
            if (!voice.active)
            {
                continue;
            }

            // A voice is released only when every source it uses has stopped.
            if (!voice.near.isPlaying && (!voice.hasFar || !voice.far.isPlaying))
            {
                Release(voice);
                continue;
            }

            if (voice.following && voice.follow != null)
            {
                Vector3 position = voice.follow.position;
                voice.near.transform.position = position;
                // The far source is moved too, even when unused, so both stay at one point.
                voice.far.transform.position = position;
            }

            if (voice.hasFar && listenerTransform != null)
            {
                ApplyBlend(voice, Vector3.Distance(listenerTransform.position, voice.near.transform.position));
            }
        }
    }

    public void StopAll()
    {
        foreach (Voice voice in voices)
        {
            if (voice.active)
            {
                Release(voice);
            }
        }
    }

    // === Private ===
    private static void Configure(AudioSource source, SoundDefinition definition, float multiplier,
        AudioClip clip, float pitch, Vector3 position)
    {
        source.transform.position = position;
        source.clip = clip;
        source.outputAudioMixerGroup = definition.MixerGroup;
        source.pitch = pitch;
        source.minDistance = Mathf.Max(0.01f, definition.FullVolumeDistance * multiplier);
        source.maxDistance = Mathf.Max(source.minDistance + 0.01f, definition.SilenceDistance * multiplier);
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, definition.RolloffCurve);
    }

    /// <summary>Кроссфейд ближнего и дальнего вариантов по дистанции до слушателя.</summary>
    private static void ApplyBlend(Voice voice, float distance)
    {
        if (!voice.hasFar)
        {
            voice.near.volume = voice.nearVolume;
            return;
        }

        // Linear crossfade: start 50 m, width 20 m, listener at 60 m gives weight 0.5, so each
        // source plays at half volume.
        float farWeight = Mathf.Clamp01((distance - voice.farStart) / voice.farWidth);
        voice.near.volume = voice.nearVolume * (1f - farWeight);
        voice.far.volume = voice.farVolume * farWeight;
    }

    private AudioClip PickClip(AudioClip[] clips, System.Random random)
    {
        if (clips == null || clips.Length == 0)
        {
            return null;
        }

        int index = random.Next(clips.Length);
        // The step is drawn every time, so the draws after the clip stay the same for one seed whatever
        // this client played before.
        int step = 1 + random.Next(clips.Length - 1);
        // Avoids playing the same clip twice in a row from the same array; the remembered index is
        // per array instance.
        if (clips.Length > 1 && lastIndex.TryGetValue(clips, out int last) && last == index)
        {
            // Adds a step of 1 to n−1, so the new index always differs from the last one.
            index = (index + step) % clips.Length;
        }

        lastIndex[clips] = index;
        return clips[index];
    }

    /// <summary>Слушателя ищут не чаще раз в полсекунды: поиск дорогой, а вызывается часто.</summary>
    private Transform GetListener()
    {
        // The search runs only when there is no valid listener, and at most once every 0.5 s of
        // unscaled time, so it also works while the game is paused.
        if ((listener == null || !listener.isActiveAndEnabled) && Time.unscaledTime >= listenerRefreshAt)
        {
            listenerRefreshAt = Time.unscaledTime + ListenerRefreshInterval;
            listener = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
        }

        return listener != null && listener.isActiveAndEnabled ? listener.transform : null;
    }

    private Voice Acquire()
    {
        Voice oldest = null;
        foreach (Voice voice in voices)
        {
            if (!voice.active)
            {
                return voice;
            }

            if (oldest == null || voice.startedAt < oldest.startedAt)
            {
                oldest = voice;
            }
        }

        // The pool grows up to 64 voices; after that the voice that started earliest is taken
        // over.
        if (voices.Count < MaxVoices)
        {
            Voice voice = CreateVoice();
            voices.Add(voice);
            return voice;
        }

        Release(oldest);
        return oldest;
    }

    private static void Release(Voice voice)
    {
        voice.near.Stop();
        voice.far.Stop();
        voice.near.clip = null;
        voice.far.clip = null;
        voice.follow = null;
        voice.following = false;
        voice.active = false;
    }

    private Voice CreateVoice()
    {
        return new Voice
        {
            near = CreateSource("Near"),
            far = CreateSource("Far"),
        };
    }

    /// <summary>
    /// Sources are fully 3D with a custom rolloff; Doppler is off so moving sources keep their
    /// pitch.
    /// </summary>
    private AudioSource CreateSource(string suffix)
    {
        var go = new GameObject($"SoundVoice_{voices.Count}_{suffix}");
        go.transform.SetParent(root, false);
        AudioSource source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.spread = 0f;
        source.rolloffMode = AudioRolloffMode.Custom;
        return source;
    }

    private sealed class Voice
    {
        public AudioSource near;
        public AudioSource far;
        public Transform follow;
        public bool following;
        public bool active;
        public bool hasFar;
        public float nearVolume;
        public float farVolume;
        public float farStart;
        public float farWidth;
        public float startedAt;
    }
}

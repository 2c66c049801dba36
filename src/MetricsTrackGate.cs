using UnityEngine;

/// <summary>
/// Trigger gate for the optional <see cref="MetricsTrack"/> feature, marking
/// either the start or the finish line.
///
/// This component only sends the crossing event to the <see cref="MetricsTrack"/>
/// component on a parent GameObject.
/// </summary>
[RequireComponent(typeof(Collider))]
public class MetricsTrackGate : MonoBehaviour
{
    public enum Kind { Start, Finish }

    [SerializeField] private Kind kind = Kind.Start;

    private MetricsTrack track;

    private void Awake()
    {
        // Looked up once here, so moving the gate under another track later does not change which
        // track receives crossings.
        track = GetComponentInParent<MetricsTrack>();
    }

    private void Reset()
    {
        // Gates are always trigger colliders; default for fast wiring.
        GetComponent<Collider>().isTrigger = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        // Without a MetricsTrack on this object or a parent, crossings are silently ignored.
        if (track != null)
        {
            track.OnGateEntered(kind, other);
        }
    }
}

using System;
using UnityEngine;

/// <summary>
/// simple struct to uniquely identifying any mirror or none-mirror objects.
/// </summary>
[Serializable] public struct EntityId : IEquatable<EntityId>, IComparable<EntityId>
{
    public ulong value;

    // simple constructor for internal use
    public EntityId(ulong value)
    {
        this.value = value;
    }

    public static EntityId None => new EntityId(0);
    /// <summary>
    /// Zero is reserved for None; every nonzero value is valid.
    /// </summary>
    public bool IsValid => this.value != 0;

    // all buitin types need an equals.
    public bool Equals(EntityId other) => this.value == other.value;
    /// <summary>
    /// Null or any other boxed type compares unequal.
    /// </summary>
    public override bool Equals(object obj) => obj is EntityId && this.Equals((EntityId)obj);
    public override int GetHashCode() => this.value.GetHashCode();
    public int CompareTo(EntityId other) => this.value.CompareTo(other.value);
    public static bool operator==(EntityId a, EntityId b) => a.value == b.value;
    public static bool operator!=(EntityId a, EntityId b) => a.value != b.value;

    /// <summary>
    /// Value 42 prints as #42; zero prints #none.
    /// </summary>
    public override string ToString() => IsValid ? $"#{value}" : "#none";
}

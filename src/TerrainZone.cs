using UnityEngine;

/// <summary>
/// Триггер-зона с типом местности. Вешается на объекты с коллайдером (дорога, бурелом, болото).
/// </summary>
[RequireComponent(typeof(Collider))]
public class TerrainZone : MonoBehaviour
{
	[Tooltip("Тип местности. Множитель скорости берётся из PlayerParameters игрока.")]
	[SerializeField]
	private TerrainType terrainType = TerrainType.Road;

	public TerrainType TerrainType
	{
		get
		{
			return terrainType;
		}
	}

	private void Reset()
	{
		// Runs when the component is added in the editor. It makes the collider a trigger so
		// players can walk through the zone.
		GetComponent<Collider>().isTrigger = true;
	}
}

/*
 * Holds a player's tuning as one asset edited in the inspector. Body, movement, energy, jump,
 * terrain, pickup and camera values are exposed as read-only properties, along with jump and
 * distance figures derived from them. OnValidate clamps values that depend on each other and then
 * raises Changed, so listeners such as the head placement in PlayerLookVisual can read them again.
 * ComputeHash and BuildCanonicalString pass the whole asset to ParametersHash.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "PlayerParameters", menuName = "CyviNia/Player Parameters")]
public class PlayerParameters : ScriptableObject
{
	/// <summary>
	/// Raised only at the end of OnValidate, after clamping, so handlers read corrected values.
	/// </summary>
	public event System.Action Changed;
	public float Height
	{
		get
		{
			return height;
		}
	}

	public float Radius
	{
		get
		{
			return radius;
		}
	}

	public float EyeHeight
	{
		get
		{
			return eyeHeight;
		}
	}

	public float StepOffset
	{
		get
		{
			return stepOffset;
		}
	}

	public float SlopeLimit
	{
		get
		{
			return slopeLimit;
		}
	}

	public float WalkSpeed
	{
		get
		{
			return walkSpeed;
		}
	}

	public float RunSpeed
	{
		get
		{
			return runSpeed;
		}
	}

	public float AccelerationTime
	{
		get
		{
			return accelerationTime;
		}
	}

	public float DecelerationTime
	{
		get
		{
			return decelerationTime;
		}
	}

	public float AirControl
	{
		get
		{
			return airControl;
		}
	}

	public float SprintDuration
	{
		get
		{
			return sprintDuration;
		}
	}

	public float FullRecoveryTime
	{
		get
		{
			return fullRecoveryTime;
		}
	}

	public float RecoveryDelay
	{
		get
		{
			return recoveryDelay;
		}
	}

	public float JumpEnergyCost
	{
		get
		{
			return jumpEnergyCost;
		}
	}

	public float LedgeHeight
	{
		get
		{
			return ledgeHeight;
		}
	}

	public float LedgeClearance
	{
		get
		{
			return ledgeClearance;
		}
	}

	public float FallGravityMultiplier
	{
		get
		{
			return fallGravityMultiplier;
		}
	}

	public float CoyoteTime
	{
		get
		{
			return coyoteTime;
		}
	}

	public float JumpBufferTime
	{
		get
		{
			return jumpBufferTime;
		}
	}

	public float RoadSpeedMultiplier
	{
		get
		{
			return roadSpeedMultiplier;
		}
	}

	public float WindfallSpeedMultiplier
	{
		get
		{
			return windfallSpeedMultiplier;
		}
	}

	public float SwampSpeedMultiplier
	{
		get
		{
			return swampSpeedMultiplier;
		}
	}

	/// <summary>
	/// Windfall and Swamp map to their own multipliers; Road and any other value fall through to
	/// the road multiplier, which is 1 by default.
	/// </summary>
	public float GetTerrainSpeedMultiplier(TerrainType terrain)
	{
		return terrain switch
		{
			TerrainType.Windfall => windfallSpeedMultiplier,
			TerrainType.Swamp => swampSpeedMultiplier,
			_ => roadSpeedMultiplier,
		};
	}

	public float PickupRange
	{
		get
		{
			return pickupRange;
		}
	}

	public float DefaultHorizontalFov
	{
		get
		{
			return defaultHorizontalFov;
		}
	}

	public float MinHorizontalFov
	{
		get
		{
			return minHorizontalFov;
		}
	}

	public float MaxHorizontalFov
	{
		get
		{
			return maxHorizontalFov;
		}
	}

	public bool HeadBob
	{
		get
		{
			return headBob;
		}
	}

	public bool SprintFovBoost
	{
		get
		{
			return sprintFovBoost;
		}
	}

	public float SprintFovBoostDegrees
	{
		get
		{
			return sprintFovBoostDegrees;
		}
	}

	/// <summary>
	/// Uses only the magnitude of the project's Physics.gravity, so the jump figures below follow
	/// that setting; with (0, -9.81, 0) it is 9.81.
	/// </summary>
	public static float Gravity
	{
		get
		{
			return Physics.gravity.magnitude;
		}
	}

	/// <summary>
	/// The apex clears the ledge with some margin: the defaults give 1 + 0.1 = 1.1 m.
	/// </summary>
	public float JumpApexHeight
	{
		get
		{
			return ledgeHeight + ledgeClearance;
		}
	}

	/// <summary>
	/// Launch speed from v² = 2gh for the apex height: sqrt(2 · 9.81 · 1.1) ≈ 4.65 m/s.
	/// </summary>
	public float JumpVelocity
	{
		get
		{
			return Mathf.Sqrt(2f * Gravity * JumpApexHeight);
		}
	}

	/// <summary>
	/// The rise uses plain gravity: 4.65 / 9.81 ≈ 0.47 s to reach the apex.
	/// </summary>
	public float JumpRiseTime
	{
		get
		{
			return JumpVelocity / Gravity;
		}
	}

	/// <summary>
	/// The descent from the same apex uses gravity scaled by fallGravityMultiplier, t = sqrt(2h /
	/// (g·m)), so the defaults give sqrt(2.2 / 14.715) ≈ 0.39 s, shorter than the rise.
	/// </summary>
	public float JumpFallTime
	{
		get
		{
			return Mathf.Sqrt(2f * JumpApexHeight / (Gravity * fallGravityMultiplier));
		}
	}

	/// <summary>
	/// With the defaults a full jump keeps the player off the ground for about 0.47 + 0.39 ≈ 0.86
	/// s.
	/// </summary>
	public float JumpAirTime
	{
		get
		{
			return JumpRiseTime + JumpFallTime;
		}
	}

	/// <summary>
	/// Distance covered on a full energy bar at run speed: 6 · 18 = 108 m.
	/// </summary>
	public float SprintDistance
	{
		get
		{
			return runSpeed * sprintDuration;
		}
	}

	/// <summary>
	/// A zero speed returns infinity instead of dividing by zero; the default walk speed gives 90 /
	/// 3.5 ≈ 25.7 s.
	/// </summary>
	public float Time90mWalk
	{
		get
		{
			return walkSpeed > 0f ? 90f / walkSpeed : float.PositiveInfinity;
		}
	}

	public float Time90mRun
	{
		get
		{
			return runSpeed > 0f ? 90f / runSpeed : float.PositiveInfinity;
		}
	}

	/// <summary>
	/// The Min and Range attributes below only restrict inspector input; limits that involve more
	/// than one field are applied in OnValidate.
	/// </summary>
	[Header("Тело")]
	[Tooltip("Рост персонажа (высота капсулы), м.")]
	[SerializeField]
	[Min(0.5f)]
	private float height = 1.8f;

	[Tooltip("Радиус капсулы, м.")]
	[SerializeField]
	[Min(0.05f)]
	private float radius = 0.3f;

	[Tooltip("Высота глаз (камеры) от ног, м.")]
	[SerializeField]
	[Min(0f)]
	private float eyeHeight = 1.65f;

	[Tooltip("Максимальная высота ступеньки, на которую персонаж заходит без прыжка, м.")]
	[SerializeField]
	[Min(0f)]
	private float stepOffset = 0.3f;

	[Tooltip("Предельный уклон, по которому можно идти, °.")]
	[SerializeField]
	[Range(0f, 90f)]
	private float slopeLimit = 45f;

	[Header("Движение")]
	[Tooltip("Скорость ходьбы, м/с.")]
	[SerializeField]
	[Min(0f)]
	private float walkSpeed = 3.5f;

	[Tooltip("Скорость бега, м/с.")]
	[SerializeField]
	[Min(0f)]
	private float runSpeed = 6f;

	[Tooltip("Время разгона от ходьбы до скорости бега, с.")]
	[SerializeField]
	[Min(0f)]
	private float accelerationTime = 0.25f;

	[Tooltip("Время торможения до остановки, с.")]
	[SerializeField]
	[Min(0f)]
	private float decelerationTime = 0.15f;

	[Tooltip("Управление в воздухе, множитель (доля от наземного ускорения).")]
	[SerializeField]
	[Range(0f, 1f)]
	private float airControl = 0.3f;

	[Header("Энергия")]
	[Tooltip("Сколько можно бежать с полной энергией, с.")]
	[SerializeField]
	[Min(0.1f)]
	private float sprintDuration = 18f;

	[Tooltip("Время полного восстановления энергии с нуля, с.")]
	[SerializeField]
	[Min(0.1f)]
	private float fullRecoveryTime = 10f;

	[Tooltip("Задержка перед началом восстановления после траты энергии, с.")]
	[SerializeField]
	[Min(0f)]
	private float recoveryDelay = 1f;

	[Tooltip("Цена прыжка, с бега (сколько секунд бега стоит один прыжок).")]
	[SerializeField]
	[Min(0f)]
	private float jumpEnergyCost = 1.5f;

	[Header("Прыжок")]
	[Tooltip("Высота уступа, на который игрок запрыгивает, м.")]
	[SerializeField]
	[Min(0f)]
	private float ledgeHeight = 1f;

	[Tooltip("Запас высоты над уступом, м.")]
	[SerializeField]
	[Min(0f)]
	private float ledgeClearance = 0.1f;

	/// <summary>
	/// With the inspector minimum of 1, the fall is at least as fast as the rise, so JumpFallTime
	/// does not exceed JumpRiseTime.
	/// </summary>
	[Tooltip("Множитель гравитации на спуске, множитель.")]
	[SerializeField]
	[Min(1f)]
	private float fallGravityMultiplier = 1.5f;

	[Tooltip("Окно прыжка после схода с края (coyote time), с.")]
	[SerializeField]
	[Min(0f)]
	private float coyoteTime = 0.1f;

	[Tooltip("Ранний прыжок: нажатие до приземления засчитывается в пределах этого времени, с.")]
	[SerializeField]
	[Min(0f)]
	private float jumpBufferTime = 0.1f;

	[Header("Местность")]
	[Tooltip("Множитель скорости на дороге, множитель.")]
	[SerializeField]
	[Min(0f)]
	private float roadSpeedMultiplier = 1f;

	[Tooltip("Множитель скорости в буреломе, множитель.")]
	[SerializeField]
	[Min(0f)]
	private float windfallSpeedMultiplier = 0.8f;

	[Tooltip("Множитель скорости в болоте, множитель.")]
	[SerializeField]
	[Min(0f)]
	private float swampSpeedMultiplier = 0.6f;

	[Header("Действия")]
	[Tooltip("Дальность подбора предметов, м.")]
	[SerializeField]
	[Min(0f)]
	private float pickupRange = 2f;

	[Header("Камера")]
	[Tooltip("Горизонтальный FOV по умолчанию, °.")]
	[SerializeField]
	[Range(30f, 150f)]
	private float defaultHorizontalFov = 90f;

	/// <summary>
	/// OnValidate keeps min and max in order by raising the max, never by lowering the min.
	/// </summary>
	[Tooltip("Минимальный горизонтальный FOV в настройках игрока, °.")]
	[SerializeField]
	[Range(30f, 150f)]
	private float minHorizontalFov = 70f;

	[Tooltip("Максимальный горизонтальный FOV в настройках игрока, °.")]
	[SerializeField]
	[Range(30f, 150f)]
	private float maxHorizontalFov = 100f;

	[Tooltip("Покачивание головы при ходьбе.")]
	[SerializeField]
	private bool headBob;

	[Tooltip("Расширять FOV при беге.")]
	[SerializeField]
	private bool sprintFovBoost;

	[Tooltip("Прибавка к горизонтальному FOV при беге, °.")]
	[SerializeField]
	[Range(0f, 30f)]
	private float sprintFovBoostDegrees = 5f;

	/// <summary>
	/// Order matters here: maxHorizontalFov is raised to at least the min before the default is
	/// clamped, so Clamp always receives min ≤ max. With the default height of 1.8, radius is
	/// capped at 0.9 so the capsule's two ends fit within its height, and eye height is capped at
	/// 1.8.
	/// </summary>
	private void OnValidate()
	{
		radius = Mathf.Min(radius, height * 0.5f);
		eyeHeight = Mathf.Min(eyeHeight, height);
		maxHorizontalFov = Mathf.Max(maxHorizontalFov, minHorizontalFov);
		defaultHorizontalFov = Mathf.Clamp(defaultHorizontalFov, minHorizontalFov, maxHorizontalFov);

		Changed?.Invoke();
	}

	/// <summary>
	/// Delegates to ParametersHash; BuildCanonicalString below returns the same helper's text form.
	/// </summary>
	public ulong ComputeHash()
	{
		return ParametersHash.Compute(this);
	}

	public string BuildCanonicalString()
	{
		return ParametersHash.BuildCanonicalString(this);
	}
}

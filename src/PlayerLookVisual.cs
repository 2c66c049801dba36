/*
 * Hides the owning player's own body while keeping its shadow, and tilts a head transform to the
 * controller's look pitch in LateUpdate, smoothing the tilt only for players not owned here. The
 * head sits at the parameters asset's eye height and is moved again whenever that asset raises
 * Changed.
 */
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;

[RequireComponent(typeof(PlayerController))]
public class PlayerLookVisual : MonoBehaviour
{
	[Tooltip("Голова на высоте глаз: наклоняется вслед за взглядом, несёт «нос».")]
	[SerializeField]
	private Transform head;

	[Tooltip("Скорость сглаживания наклона у чужих персонажей, 1/с.")]
	[SerializeField]
	[Min(0f)]
	private float pitchSmoothing = 15f;

	private PlayerController controller;
	private Renderer[] renderers;
	/// <summary>
	/// Shadow modes captured in Awake, index-aligned with renderers, so hiding can be undone
	/// exactly.
	/// </summary>
	private ShadowCastingMode[] originalModes;
	private bool hidden;
	private float pitch;

	private void Awake()
	{
		controller = GetComponent<PlayerController>();
		renderers = GetComponentsInChildren<Renderer>(true);
		originalModes = new ShadowCastingMode[renderers.Length];
		for (int i = 0; i < renderers.Length; i++)
		{
			originalModes[i] = renderers[i].shadowCastingMode;
		}
	}

	private void OnEnable()
	{
		if (controller != null && controller.Parameters != null)
		{
			controller.Parameters.Changed += ApplyParameters;
		}

		ApplyParameters();
	}

	private void OnDisable()
	{
		if (controller != null && controller.Parameters != null)
		{
			controller.Parameters.Changed -= ApplyParameters;
		}
	}

	private void ApplyParameters()
	{
		if (head != null && controller != null && controller.Parameters != null)
		{
			head.localPosition = new Vector3(0f, controller.Parameters.EyeHeight, 0f);
		}
	}

	private void LateUpdate()
	{
		bool owned = controller.isOwned;
		// Because hidden starts false, renderers change only when ownership differs from the
		// current state, so a player not owned here is never touched.
		if (owned != hidden)
		{
			SetHidden(owned);
		}

		if (head == null)
		{
			return;
		}

		float targetPitch = controller.LookPitch;
		// Exponential smoothing that does not depend on frame rate: at the default 15/s and 60 fps
		// each frame covers 1 - e^-0.25 ≈ 0.22 of the remaining angle, and LerpAngle takes the
		// short way across 360°.
		pitch = owned || pitchSmoothing <= 0f
			? targetPitch
			: Mathf.LerpAngle(pitch, targetPitch, 1f - Mathf.Exp(-pitchSmoothing * Time.deltaTime));
		head.localRotation = Quaternion.Euler(pitch, 0f, 0f);
	}

	private void SetHidden(bool value)
	{
		hidden = value;
		for (int i = 0; i < renderers.Length; i++)
		{
			Renderer item = renderers[i];
			if (item == null)
			{
				continue;
			}

			// A renderer that never cast shadows is disabled instead, because ShadowsOnly would
			// give it a shadow it never had.
			if (originalModes[i] == ShadowCastingMode.Off)
			{
				item.enabled = !value;
			}
			else
			{
				item.shadowCastingMode = value
					? ShadowCastingMode.ShadowsOnly
					: originalModes[i];
			}
		}
	}
}

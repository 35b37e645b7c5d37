using System;
using System.Collections;
using System.Collections.Generic;
using Obstacles;
using Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LanleVo.CustomContent;

// Multiplayer triggers. Firing a channel plays it locally and sends it on; the host relays what it hears to the other clients.
// Crumbles get their own message carrying the debris poses, so every peer sees the same rubble.
internal static class TriggerBus
{
	private const string MessageName = "LanleVo.CustomContent.Trigger";
	private const string PosesMessageName = "LanleVo.CustomContent.Poses";
	private static CustomMessagingManager _registeredWith;

	internal static void Update()
	{
		NetworkManager nm = NetworkManager.Singleton;
		CustomMessagingManager manager = (nm && nm.IsListening) ? nm.CustomMessagingManager : null;
		if (manager == null || manager == _registeredWith)
		{
			return;
		}

		manager.RegisterNamedMessageHandler(MessageName, Guard.Handler("TriggerBus", OnMessage));
		manager.RegisterNamedMessageHandler(PosesMessageName, Guard.Handler("TriggerBus", OnPosesMessage));
		_registeredWith = manager;
	}

	internal static void SendPoses(Crumble crumble, List<(Vector3, Quaternion)> poses)
	{
		NetworkManager nm = NetworkManager.Singleton;
		Obstacle obstacle = crumble.Obstacle;
		if (!nm || !nm.IsListening || !nm.IsServer || !obstacle || !obstacle.NetworkObject)
		{
			return;
		}

		List<ulong> targets = OthersExcept(nm, nm.LocalClientId);
		if (targets.Count == 0)
		{
			return;
		}

		// The channel sent for a crumble is its index among the obstacle's Crumble children,
		// inactive ones included, so the receiver must see the same hierarchy in the same order.
		int channel = Array.IndexOf(obstacle.GetComponentsInChildren<Crumble>(true), crumble);
		// Room for the header and 28 bytes per pose; the writer is disposed in the finally so the
		// temp allocation never outlives the send.
		FastBufferWriter writer = new(32 + (poses.Count * 28), Allocator.Temp);
		try
		{
			ulong id = obstacle.NetworkObject.NetworkObjectId;
			writer.WriteValueSafe(in id);
			writer.WriteValueSafe(in channel);
			int count = poses.Count;
			writer.WriteValueSafe(in count);
			foreach ((Vector3 position, Quaternion rotation) in poses)
			{
				float x = position.x, y = position.y, z = position.z;
				writer.WriteValueSafe(in x);
				writer.WriteValueSafe(in y);
				writer.WriteValueSafe(in z);
				x = rotation.x;
				y = rotation.y;
				z = rotation.z;
				float w = rotation.w;
				writer.WriteValueSafe(in x);
				writer.WriteValueSafe(in y);
				writer.WriteValueSafe(in z);
				writer.WriteValueSafe(in w);
			}

			nm.CustomMessagingManager.SendNamedMessage(PosesMessageName, targets, writer);
		}
		finally
		{
			writer.Dispose();
		}
	}

	private static void OnPosesMessage(ulong sender, FastBufferReader reader)
	{
		reader.ReadValueSafe(out ulong id);
		reader.ReadValueSafe(out int channel);
		reader.ReadValueSafe(out int count);
		// Each pose is seven floats.
		if (count < 0 || count > (reader.Length - reader.Position) / 28)
		{
			return;
		}

		List<(Vector3, Quaternion)> poses = new(count);
		for (int i = 0; i < count; i++)
		{
			reader.ReadValueSafe(out float px);
			reader.ReadValueSafe(out float py);
			reader.ReadValueSafe(out float pz);
			reader.ReadValueSafe(out float rx);
			reader.ReadValueSafe(out float ry);
			reader.ReadValueSafe(out float rz);
			reader.ReadValueSafe(out float rw);
			poses.Add((new Vector3(px, py, pz), new Quaternion(rx, ry, rz, rw)));
		}

		// The poses are read before the lookup so that the reader has consumed the whole payload
		// even when the object is gone on this peer.
		if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject networkObject))
		{
			return;
		}

		Crumble[] zones = networkObject.GetComponentsInChildren<Crumble>(true);
		// An out-of-range channel is ignored, which covers a crumble index that doesn't exist on
		// this peer.
		if (channel >= 0 && channel < zones.Length)
		{
			zones[channel].ApplyPoses(poses);
		}
	}

	internal static void Fire(Obstacle obstacle, int channel, Vector3 direction = default)
	{
		// Plays locally first, so the firing peer sees the effect even when offline or when the
		// obstacle has no NetworkObject.
		Play(obstacle, channel, direction);
		NetworkManager nm = NetworkManager.Singleton;
		if (!nm || !nm.IsListening || !obstacle.NetworkObject)
		{
			return;
		}

		ulong id = obstacle.NetworkObject.NetworkObjectId;
		// The host sends to every client but itself; a client sends only to the host, which relays
		// it in OnMessage.
		if (nm.IsServer)
		{
			Send(id, channel, direction, OthersExcept(nm, nm.LocalClientId));
		}
		else
		{
			Send(id, channel, direction, new List<ulong> { NetworkManager.ServerClientId });
		}
	}

	private static void OnMessage(ulong sender, FastBufferReader reader)
	{
		reader.ReadValueSafe(out ulong id);
		reader.ReadValueSafe(out int channel);
		reader.ReadValueSafe(out float dx);
		reader.ReadValueSafe(out float dy);
		reader.ReadValueSafe(out float dz);
		Vector3 direction = new(dx, dy, dz);
		NetworkManager nm = NetworkManager.Singleton;
		if (!nm.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject networkObject))
		{
			return;
		}

		Obstacle obstacle = networkObject.GetComponent<Obstacle>();
		if (!obstacle)
		{
			return;
		}

		// The host forwards to everyone except the original sender and itself, so no peer plays a
		// trigger twice and no message loops back.
		Play(obstacle, channel, direction);
		if (nm.IsServer)
		{
			// Relaying doesn't check that this obstacle has any part on the channel; the relay
			// happens whenever the object is found.
			Send(id, channel, direction, OthersExcept(nm, sender));
		}
	}

	private static void Play(Obstacle obstacle, int channel, Vector3 direction)
	{
		foreach (TriggeredMotion motion in obstacle.GetComponentsInChildren<TriggeredMotion>(true))
		{
			if (motion.channel == channel)
			{
				motion.Trigger();
			}
		}

		foreach (Crumble crumble in obstacle.GetComponentsInChildren<Crumble>(true))
		{
			if (crumble.channel == channel)
			{
				crumble.Knock(direction);
			}
		}

		foreach (BurstEffect burst in obstacle.GetComponentsInChildren<BurstEffect>(true))
		{
			if (burst.channel == channel)
			{
				burst.Play(direction);
			}
		}
	}

	/// <summary>
	/// Also skips the local id, so the host never targets itself even when `skip` is some other
	/// client.
	/// </summary>
	private static List<ulong> OthersExcept(NetworkManager nm, ulong skip)
	{
		List<ulong> ids = new();
		foreach (ulong id in nm.ConnectedClientsIds)
		{
			if (id != skip && id != nm.LocalClientId)
			{
				ids.Add(id);
			}
		}

		return ids;
	}

	private static void Send(ulong id, int channel, Vector3 direction, List<ulong> targets)
	{
		if (targets.Count == 0)
		{
			return;
		}

		FastBufferWriter writer = new(32, Allocator.Temp);
		try
		{
			writer.WriteValueSafe(in id);
			writer.WriteValueSafe(in channel);
			writer.WriteValueSafe(in direction.x);
			writer.WriteValueSafe(in direction.y);
			writer.WriteValueSafe(in direction.z);
			// ReliableSequenced keeps triggers from the same peer in order, so a quick pair of
			// fires on one obstacle replays in the same order everywhere.
			NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(MessageName, targets, writer,
				NetworkDelivery.ReliableSequenced);
		}
		finally
		{
			writer.Dispose();
		}
	}
}

// A pad that fires `channel` on its obstacle when an owned car drives into it, at most once per `cooldown`.
internal sealed class TriggerPlate : MonoBehaviour
{
	public int channel;
	public float cooldown = 2.0f;
	private Obstacle _obstacle;
	private float _last = -100.0f;

	private void Start()
	{
		_obstacle = GetComponentInParent<Obstacle>();
	}

	private void OnTriggerEnter(Collider other)
	{
		// Checks the cooldown before the car lookup; `_last` starts at -100 so the first touch
		// always passes.
		if (!_obstacle || !CarLookup.IsPlaced(_obstacle) || Time.time - _last < cooldown)
		{
			return;
		}

		// Only a car owned by this peer fires, so each crossing is sent once by its driver instead
		// of by every peer that simulates it.
		if (!CarLookup.TryGetOwnedCar(other, out _, out _))
		{
			return;
		}

		_last = Time.time;
		TriggerBus.Fire(_obstacle, channel);
	}
}

// Eases a local rotation, position or scale from `rest` to `active`, holds, and eases back when its channel fires.
// Same moving part on every client, so it looks identical for everyone.
internal sealed class TriggeredMotion : MonoBehaviour
{
	public int channel;
	public Kind kind;
	public Vector3 rest;
	public Vector3 active;
	// Delay before the in-phase and duration of each, in seconds.
	public float inTime = 0.15f;
	public float holdTime = 1.0f;
	public float outTime = 0.8f;
	public float startDelay;
	public float cooldown = 0.5f;
	// Colliders are only enabled from the start of the in-phase to the end of the hold, so the part only hurts then.
	public bool arm;
	private Obstacle _obstacle;
	private Collider[] _armed = new Collider[0];
	private float _triggeredAt = -1000.0f;

	public enum Kind { Rotation, Position, Scale }

	private float Duration => startDelay + inTime + holdTime + outTime;

	private void Start()
	{
		_obstacle = GetComponentInParent<Obstacle>();
		if (arm)
		{
			_armed = GetComponentsInChildren<Collider>(true);
		}

		// Snaps to `rest` at start; `_triggeredAt` of -1000 keeps Update at amount 0 until the
		// first trigger.
		Apply(0.0f);
	}

	internal void Trigger()
	{
		// Ignores re-triggers until the whole cycle plus `cooldown` has run; with the defaults
		// that is 0 + 0.15 + 1.0 + 0.8 + 0.5 = 2.45 s.
		if (Time.time - _triggeredAt < Duration + cooldown)
		{
			return;
		}

		_triggeredAt = Time.time;
	}

	private void Update()
	{
		float t = Time.time - _triggeredAt - startDelay;
		float amount = 0.0f;
		if (t >= 0.0f)
		{
			if (t < inTime)
			{
				amount = Smooth(t / inTime);
			}
			else if (t < inTime + holdTime)
			{
				amount = 1.0f;
			}
			else if (t < inTime + holdTime + outTime)
			{
				// The in- and out-phases divide by their times, so a zero `inTime` or `outTime` is
				// only reached when t lands inside that phase, and then it yields a NaN or
				// infinite amount.
				amount = 1.0f - Smooth((t - inTime - holdTime) / outTime);
			}
		}

		Apply(amount);
	}

	private static float Smooth(float t)
	{
		t = Mathf.Clamp01(t);
		// Smoothstep: 0.5 maps to 0.5, 0.25 to 0.15625, with a zero slope at both ends.
		return t * t * (3.0f - (2.0f * t));
	}

	private void LateUpdate()
	{
		if (!arm)
		{
			return;
		}

		float t = Time.time - _triggeredAt - startDelay;
		// Colliders stay off while the obstacle isn't placed, so a part still being positioned
		// can't hit anyone.
		bool live = t >= 0.0f && t < inTime + holdTime && CarLookup.IsPlaced(_obstacle);
		foreach (Collider col in _armed)
		{
			if (col)
			{
				col.enabled = live;
			}
		}
	}

	private void Apply(float amount)
	{
		// Rotation values are Euler angles, lerped per axis before conversion, so going from 0 to
		// 350 turns the long way.
		Vector3 value = Vector3.LerpUnclamped(rest, active, amount);
		switch (kind)
		{
			case Kind.Rotation: transform.localRotation = Quaternion.Euler(value); break;
			case Kind.Position: transform.localPosition = value; break;
			case Kind.Scale: transform.localScale = value; break;
		}
	}
}

// Drags a crossing car toward the opening and, once it gets close, holds it there briefly and spits it back out.
internal sealed class VacuumZone : MonoBehaviour
{
	public Vector3 mouth;
	public float pull = 22.0f;
	public float pullSpeedFar = 4.0f;
	public float pullSpeed = 12.0f;
	public float reach = 14.0f;
	public float catchDistance = 2.2f;
	// Past this distance, a car moving away from the mouth is pulled at `escapeFactor` strength so it can break free.
	public float escapeDistance = 2.4f;
	public float escapeFactor = 0.35f;
	public float holdTime = 0.9f;

	// Launch velocity in the vacuum's local space.
	public Vector3 localVelocity = new Vector3(0.0f, 14.0f, -40.0f);
	public float cooldown = 2.0f;
	public int channel = -1;

	private readonly Dictionary<SphereCarController, float> _released = new Dictionary<SphereCarController, float>();
	private readonly Dictionary<SphereCarController, float> _lastStep = new Dictionary<SphereCarController, float>();
	private Obstacle _obstacle;
	private SphereCarController _held;

	private void Start()
	{
		_obstacle = GetComponentInParent<Obstacle>();
	}

	private void OnTriggerStay(Collider other)
	{
		// A car already being held is skipped so the pull doesn't fight the pinning in Catch.
		if (!CarLookup.IsPlaced(_obstacle) || !CarLookup.TryGetOwnedCar(other, out _, out SphereCarController car) || car == _held)
		{
			return;
		}

		// Once per physics step even if more than one of the car's colliders is in the trigger.
		if (_lastStep.TryGetValue(car, out float step) && step == Time.time)
		{
			return;
		}

		_lastStep[car] = Time.time;

		if (_released.TryGetValue(car, out float releasedAt) && Time.time - releasedAt < cooldown)
		{
			return;
		}

		Rigidbody body = car.sphereRigidbody;
		Vector3 toMouth = transform.TransformPoint(mouth) - body.position;
		Vector3 flat = Vector3.ProjectOnPlane(toMouth, Vector3.up);
		float distance = flat.magnitude;

		if (distance < catchDistance)
		{
			// Held at the mouth for `holdTime`; `Catch` keeps pinning it there so it can't roll free.
			StartCoroutine(Catch(car));
			return;
		}

		Vector3 dir = flat / distance;
		// For example, with reach 14 at distance 7, range is 0.5 and the target speed is Lerp(4,
		// 12, 0.25) = 6.
		float range = Mathf.Clamp01(1.0f - (distance / Mathf.Max(0.1f, reach)));
		// Target speed toward the mouth rises from `pullSpeedFar` to `pullSpeed` as the car gets closer.
		float speed = Mathf.Lerp(pullSpeedFar, pullSpeed, range * range);
		float towards = Vector3.Dot(body.velocity, dir);
		float deficit = speed - towards;
		if (deficit <= 0.0f)
		{
			return;
		}

		float strength = pull;
		// The -0.5 margin lets a car that's only drifting slightly away still get the full pull.
		if (distance > escapeDistance && towards < -0.5f)
		{
			strength *= escapeFactor;
		}

		// `Acceleration`, so mass doesn't change how hard it grips. Capped by the speed deficit so it doesn't overshoot
		// and orbit the mouth.
		float force = Mathf.Min(strength, deficit * 6.0f);

		body.AddForce(dir * force, ForceMode.Acceleration);
	}

	private IEnumerator Catch(SphereCarController car)
	{
		_held = car;
		if (channel >= 0 && _obstacle)
		{
			TriggerBus.Fire(_obstacle, channel);
		}

		Vector3 launch = transform.TransformDirection(localVelocity);
		Vector3 flat = Vector3.ProjectOnPlane(launch, Vector3.up);
		// A launch that is nearly straight up has no usable heading, so the car faces back along
		// -forward instead.
		if (flat.sqrMagnitude < 0.01f)
		{
			flat = -transform.forward;
		}

		flat.Normalize();
		Vector3 holdPoint = transform.TransformPoint(mouth) + (Vector3.up * 0.8f);
		car.Teleport(holdPoint, Quaternion.LookRotation(flat), flat, Vector3.zero, Vector3.zero);

		float end = Time.time + holdTime;
		// Pins the car every physics step with a small random shake; the loop ends early if the
		// car is destroyed.
		while (car && Time.time < end)
		{
			Vector3 jitter = new Vector3(
				Random.Range(-1.0f, 1.0f),
				Random.Range(-0.5f, 0.5f),
				Random.Range(-1.0f, 1.0f)) * 0.12f;
			car.sphereRigidbody.position = holdPoint + jitter;
			car.sphereRigidbody.velocity = Vector3.zero;
			yield return new WaitForFixedUpdate();
		}

		if (car)
		{
			car.sphereRigidbody.velocity = launch;
			// The release time starts the cooldown, so the spat-out car isn't immediately pulled
			// back in.
			_released[car] = Time.time;
			if (car.player)
			{
				Plugin.Log.LogInfo($"Vacuum: spat out {car.player.DisplayNameRaw}");
			}
		}

		_held = null;
	}
}

// Pushes a car back against `localDirection` unless it is already moving that way at `passSpeed` or more.
internal sealed class WindTunnelZone : MonoBehaviour
{
	public Vector3 localDirection = Vector3.forward;
	public float wind = 45.0f;
	public float passSpeed = 30.0f;

	private Obstacle _obstacle;
	private readonly Dictionary<SphereCarController, float> _lastStep = new Dictionary<SphereCarController, float>();

	private void Start()
	{
		_obstacle = GetComponentInParent<Obstacle>();
	}

	private void OnTriggerStay(Collider other)
	{
		if (!CarLookup.IsPlaced(_obstacle) || !CarLookup.TryGetOwnedCar(other, out _, out SphereCarController car))
		{
			return;
		}

		// Same once-per-step guard as the vacuum, so a car with several colliders isn't pushed
		// several times.
		if (_lastStep.TryGetValue(car, out float step) && step == Time.time)
		{
			return;
		}

		_lastStep[car] = Time.time;

		Rigidbody body = car.sphereRigidbody;
		// Normalised so `wind` and `passSpeed` stay in velocity units whatever the length of
		// `localDirection`.
		Vector3 direction = transform.TransformDirection(localDirection).normalized;
		if (Vector3.Dot(body.velocity, direction) >= passSpeed)
		{
			return;
		}

		// `Acceleration` so a light and a heavy car are chipped the same.
		body.AddForce(-direction * wind, ForceMode.Acceleration);
	}
}

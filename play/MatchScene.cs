// The match scene and the prefabs, built in code as the game's scene and prefab assets would hold them.
using System;
using System.Collections.Generic;
using System.Reflection;
using CyviNia.Voice;
using Mirror;
using UnityEngine;

/// <summary>
/// Builds the match scene's objects and the prefabs in code, and fills private serialized fields
/// through Set by reflection. Set looks up fields by exact name on the component's runtime type,
/// public or not. A name that does not match makes GetField return null, and the SetValue call then
/// throws NullReferenceException. Prefabs live in static fields, so they are built on the first
/// call and reused by later builds.
/// </summary>
public static class MatchScene
{
    public const string Name = "Match";
    /// <summary>
    /// Four hut places, each 25 m from the origin on the +z, +x, -z and -x axes. The array order
    /// gives each hut its index, its default colour and its facing.
    /// </summary>
    static readonly Vector3[] HutPlaces = { new Vector3(0, 0, 25), new Vector3(25, 0, 0), new Vector3(0, 0, -25), new Vector3(-25, 0, 0) };
    /// <summary>
    /// BuildPrefabs fills these once per process. BuildManagers and BuildWorld both read them, so
    /// BuildPrefabs has to run first.
    /// </summary>
    static GameObject playerPrefab, gemPrefab, matchStatePrefab, testCubePrefab, pooledCubePrefab;

    /// <summary>Builds the scene. The managers' object is kept across scene loads, so a reload builds the world only.</summary>
    public static void Build(int port)
    {
        // Prefabs come first because the network manager and the pool smoke test are both handed
        // prefab references.
        BuildPrefabs();
        BuildWorld();
        // Only the first build creates the managers. On a later build the singleton still exists,
        // so the port argument is ignored and the transport keeps the port it was given first.
        if (NetworkManager.singleton == null) BuildManagers(port);
    }

    static void BuildManagers(int port)
    {
        var managerObject = new GameObject("NetworkManager");
        // The object stays inactive while components are added and their fields set. Awake and
        // OnEnable then run only when it is activated at the end, by which time everything is
        // already wired.
        managerObject.SetActive(false);
        var transport = managerObject.AddComponent<TcpTransport>();
        // A port of 0 or below leaves the transport's own default. The cast keeps only the low 16
        // bits, so 70000 becomes 4464.
        if (port > 0) transport.Port = (ushort)port;
        var latency = managerObject.AddComponent<LatencySimulation>(); // for net.simlag, 0 ms until then
        // The manager talks only to the latency layer, which wraps the TCP transport, so all
        // traffic passes through the delay.
        latency.wrap = transport;
        var manager = managerObject.AddComponent<GameNetworkManager>();
        manager.transport = latency;
        manager.playerPrefab = playerPrefab;
        // These prefabs are registered so clients can instantiate them when the server spawns
        // them. The player prefab is given through playerPrefab instead.
        manager.spawnPrefabs.AddRange(new[] { gemPrefab, matchStatePrefab, testCubePrefab });
        Set(manager, "testCubePrefab", testCubePrefab);
        Set(manager, "matchStatePrefab", matchStatePrefab);
        Set(manager, "gemPrefab", gemPrefab);
        // Resources.Load gives null when no asset has that name, and Set stores that null as it
        // is.
        Set(manager, "sessionParameters", Resources.Load<NetworkSessionParameters>("NetworkSessionParameters"));
        Set(manager, "voiceParameters", Resources.Load<VoiceParameters>("VoiceParameters"));
        // The player's own voice settings: VoiceLocalSettings.json in the data folder, over the shipped asset.
        var voiceSettings = Resources.Load<VoiceLocalSettings>("VoiceLocalSettings");
        string userVoiceSettings = System.IO.Path.Combine(Application.persistentDataPath, "VoiceLocalSettings.json");
        // FromJsonOverwrite writes only the fields named in the user's file into the loaded
        // object. Fields the file leaves out keep the shipped asset's values.
        if (System.IO.File.Exists(userVoiceSettings)) JsonUtility.FromJsonOverwrite(System.IO.File.ReadAllText(userVoiceSettings), voiceSettings);
        Set(manager, "voiceLocalSettings", voiceSettings);
        Set(manager, "gemParameters", Resources.Load<MatchGemParameters>("MatchGemParameters"));
        managerObject.AddComponent<SessionAuthenticator>();
        managerObject.AddComponent<DevAutoStartHost>();
        managerObject.AddComponent<DebugPanel>();
        managerObject.AddComponent<CheatConsole>();
        var save = managerObject.AddComponent<SaveManager>();
        // Only the presence of the STEAM_CLOUD variable is tested, never its value. Without it,
        // SaveManager keeps its own default providerKind.
        if (Environment.GetEnvironmentVariable("STEAM_CLOUD") != null) Set(save, "providerKind", SaveProviderKind.SteamCloud);
        managerObject.AddComponent<InputRebindingManager>();
        managerObject.AddComponent<SceneLoader>();
        managerObject.AddComponent<SceneReadinessBarrier>();
        managerObject.SetActive(true);
    }

    static void BuildWorld()
    {
        var camera = new GameObject("Main Camera");
        // The MainCamera tag makes this the camera that Camera.main returns.
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<AudioListener>();
        camera.transform.position = new Vector3(0, 10, -10);

        BuildGround();
        var layout = new GameObject("MatchLayout").AddComponent<MatchLayout>();
        var places = new List<Transform>();
        var landing = new List<Transform>();
        for (int i = 0; i < HutPlaces.Length; i++)
        {
            Hut hut = BuildHut(i, HutPlaces[i]);
            places.Add(hut.transform);
            // A landing point lies one fifth of the way from the centre to its hut, 1 m up. For
            // the hut at (0,0,25), that is (0,1,5).
            landing.Add(Child(layout.transform, "Landing " + i, HutPlaces[i] * 0.2f + Vector3.up));
            // Each gem ring sits 0.6 of the way to its hut, shifted sideways by 0.3 of the hut
            // vector with x and z swapped. For (0,0,25) that gives (0,0,15) + (7.5,0,0) =
            // (7.5,0,15).
            BuildGemLocation(GemColors.DefaultForIndex(i), HutPlaces[i] * 0.6f + new Vector3(HutPlaces[i].z, 0, HutPlaces[i].x) * 0.3f);
        }
        // hutColors is never set here, so the layout keeps the component's empty list.
        Set(layout, "hutPlaces", places);
        Set(layout, "landingPoints", landing);

        // This object is active when PoolManager is added, so its Awake runs at once.
        // PoolManager.Instance is therefore set before the smoke test below is activated.
        new GameObject("PoolManager").AddComponent<PoolManager>();
        var smoke = new GameObject("PoolSmokeTest");
        // The smoke test stays inactive until cubePrefab and batchSize are set, so it never wakes
        // with them unset.
        smoke.SetActive(false);
        Set(smoke.AddComponent<PoolSmokeTest>(), "cubePrefab", pooledCubePrefab);
        Set(smoke.GetComponent<PoolSmokeTest>(), "batchSize", 20);
        smoke.SetActive(true);

        var loot = new GameObject("LootSpawnManager");
        loot.SetActive(false);
        loot.AddComponent<LootSpawnManager>();
        // Three loot children at x = -10, 0 and 10, with z = 10. They are created while the
        // manager is inactive, so they already exist when it first wakes.
        for (int i = 0; i < 3; i++) Child(loot.transform, "Loot " + i, new Vector3(-10 + 10 * i, 0.5f, 10));
        loot.SetActive(true);
    }

    /// <summary>A flat terrain painted with two layers in halves, a wooden floor, a road, a swamp and the 90 m track.</summary>
    static void BuildGround()
    {
        var terrainObject = new GameObject("Terrain");
        // The terrain is shifted by half its 200 m size, so it spans -100 to 100 on both x and z,
        // centred on the origin.
        terrainObject.transform.position = new Vector3(-100, 0, -100);
        // A height of 0 makes the terrain flat.
        var data = new TerrainData { alphamapResolution = 16, size = new Vector3(200, 0, 200) };
        data.terrainLayers = new[] { Resources.Load<TerrainLayer>("Terrain/Grass"), Resources.Load<TerrainLayer>("Terrain/Sand") };
        var alphas = new float[16, 16, 2];
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++) alphas[y, x, x < 8 ? 0 : 1] = 1f;
        data.SetAlphamaps(0, 0, alphas);
        terrainObject.AddComponent<Terrain>().terrainData = data;
        terrainObject.AddComponent<TerrainCollider>();

        // A solid 6 x 1 x 6 box centred 0.4 m below ground, so its top sits at 0.1 m.
        GameObject floor = Box("Wooden floor", new Vector3(-8, -0.4f, -8), new Vector3(6, 1, 6), trigger: false);
        floor.SetActive(false);
        Set(floor.AddComponent<SurfaceTag>(), "surface", Resources.Load<SurfaceType>("Surfaces/Wood"));
        floor.SetActive(true);

        // The zones are triggers 2 m tall and centred 1 m up, so each covers the ground up to 2 m.
        // The road runs 30 m along z around z = -40.
        Zone("Road", TerrainType.Road, new Vector3(0, 1, -40), new Vector3(6, 2, 30));
        Zone("Swamp", TerrainType.Swamp, new Vector3(40, 1, 40), new Vector3(20, 2, 20));

        var track = new GameObject("MetricsTrack");
        // The gates sit 90 m apart along the track's local z. The start is at world (60,1,-45) and
        // the finish at (60,1,45).
        track.transform.position = new Vector3(60, 0, -45);
        track.AddComponent<MetricsTrack>();
        Gate(track.transform, MetricsTrackGate.Kind.Start, 0);
        Gate(track.transform, MetricsTrackGate.Kind.Finish, 90);
    }

    static Hut BuildHut(int index, Vector3 place)
    {
        var root = new GameObject("Hut " + index);
        root.SetActive(false);
        root.transform.position = place;
        // The yaw is 180°, 270°, 360° and 450° for huts 0 to 3.
        root.transform.rotation = Quaternion.Euler(0, 90 * index + 180, 0); // the door faces the landing points
        var hut = root.AddComponent<Hut>();
        Set(hut, "color", GemColors.DefaultForIndex(index));
        Set(hut, "index", index);
        // The spawn point sits 1 m above the hut's origin.
        Set(hut, "spawnPoint", Child(root.transform, "Spawn", new Vector3(0, 1, 0)));
        var deposit = new GameObject("Deposit");
        deposit.transform.SetParent(root.transform, false); // its box and the door turn with the hut
        deposit.transform.localPosition = new Vector3(0, 1.5f, -2);
        var depositPoint = deposit.AddComponent<HutDepositPoint>();
        Set(depositPoint, "size", new Vector3(4, 3, 3));
        Set(hut, "depositPoint", depositPoint);
        var marker = new GameObject("Marker").AddComponent<Renderer>();
        marker.transform.SetParent(root.transform);
        Set(hut, "colorMarkers", new[] { marker });
        var smoke = new GameObject("Smoke").AddComponent<ParticleSystem>();
        smoke.transform.SetParent(root.transform);
        Set(hut, "smoke", smoke);
        var door = new GameObject("Door");
        // The door stays inactive until HutDoor has its hut and leaf. The hut root is activated
        // last, so every hut component wakes with its fields already set.
        door.SetActive(false);
        door.transform.SetParent(root.transform, false);
        door.transform.localPosition = new Vector3(0, 0, 4);
        var hutDoor = door.AddComponent<HutDoor>();
        Set(hutDoor, "hut", hut);
        Set(hutDoor, "leaf", Child(door.transform, "Leaf", Vector3.zero));
        door.SetActive(true);
        root.SetActive(true);
        return hut;
    }

    static void BuildGemLocation(GameColor color, Vector3 center)
    {
        var location = new GameObject("Gems " + color);
        location.SetActive(false);
        location.transform.position = center;
        Set(location.AddComponent<GemLocation>(), "color", color);
        for (int i = 0; i < 12; i++)
        {
            // Twelve points 30° apart on a 4 m circle, 0.5 m up. Relative to the centre, point 0
            // is at (4,0.5,0) and point 3 at (0,0.5,4).
            float angle = i * Mathf.PI * 2f / 12f;
            Child(location.transform, "Point " + i, new Vector3(Mathf.Cos(angle) * 4f, 0.5f, Mathf.Sin(angle) * 4f));
        }
        location.SetActive(true);
    }

    static void BuildPrefabs()
    {
        // playerPrefab is the last prefab assigned, so a non-null value means an earlier call
        // already built them all.
        if (playerPrefab != null) return;
        pooledCubePrefab = Prefab("PooledCube", typeof(Renderer));
        testCubePrefab = Prefab("TestCube", typeof(NetworkIdentity), typeof(Renderer), typeof(NetworkTestCube));
        testCubePrefab.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        matchStatePrefab = Prefab("MatchState", typeof(NetworkIdentity), typeof(MatchStateController));
        gemPrefab = Prefab("Gem", typeof(NetworkIdentity), typeof(NetworkGem));
        // The gem's visual child and that child's renderer are handed to NetworkGem by field name.
        Transform gemVisual = Child(gemPrefab.transform, "Visual", Vector3.zero);
        Set(gemPrefab.GetComponent<NetworkGem>(), "visual", gemVisual);
        Set(gemPrefab.GetComponent<NetworkGem>(), "gemRenderer", gemVisual.gameObject.AddComponent<Renderer>());

        playerPrefab = Prefab("Player", typeof(NetworkIdentity), typeof(PlayerController), typeof(HealthController),
            typeof(InventoryController), typeof(GemBagController), typeof(SoundRangeModifiers), typeof(PlayerFootsteps),
            typeof(PlayerLookVisual), typeof(PlayerVoice));
        Set(playerPrefab.GetComponent<PlayerController>(), "parameters", Resources.Load<PlayerParameters>("PlayerParameters"));
        playerPrefab.AddComponent<Renderer>();
        // The head sits 1.6 m up. The mouth hangs 0.1 m below it and 0.1 m ahead, and is handed to
        // PlayerVoice.
        Transform head = Child(playerPrefab.transform, "Head", new Vector3(0, 1.6f, 0));
        head.gameObject.AddComponent<Renderer>();
        Set(playerPrefab.GetComponent<PlayerLookVisual>(), "head", head);
        Set(playerPrefab.GetComponent<PlayerVoice>(), "mouth", Child(head, "Mouth", new Vector3(0, -0.1f, 0.1f)));
    }

    static GameObject Prefab(string name, params Type[] components)
    {
        GameObject prefab = GameObject.CreatePrefab(name);
        // Components are added in the order given.
        foreach (Type type in components) prefab.AddComponent(type);
        return prefab;
    }

    static GameObject Box(string name, Vector3 center, Vector3 size, bool trigger)
    {
        var box = new GameObject(name);
        box.transform.position = center;
        var collider = box.AddComponent<BoxCollider>();
        collider.size = size;
        // false gives a solid collider that blocks movement; true gives a trigger volume.
        collider.isTrigger = trigger;
        return box;
    }

    static void Zone(string name, TerrainType type, Vector3 center, Vector3 size)
    {
        GameObject zone = Box(name, center, size, trigger: true);
        zone.SetActive(false);
        Set(zone.AddComponent<TerrainZone>(), "terrainType", type);
        zone.SetActive(true);
    }

    static void Gate(Transform track, MetricsTrackGate.Kind kind, float distance)
    {
        var gate = new GameObject(kind + " gate");
        gate.SetActive(false);
        gate.transform.SetParent(track);
        gate.transform.localPosition = new Vector3(0, 1, distance);
        var collider = gate.AddComponent<BoxCollider>();
        // Each gate is 6 m wide, 2 m tall and 0.5 m deep across the track.
        collider.size = new Vector3(6, 2, 0.5f);
        collider.isTrigger = true; // what the gate's Reset sets in the editor
        Set(gate.AddComponent<MetricsTrackGate>(), "kind", kind);
        gate.SetActive(true);
    }

    static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name).transform;
        // SetParent keeps the world position, but the localPosition set next replaces it, so the
        // child ends at the given offset from its parent.
        child.SetParent(parent);
        child.localPosition = localPosition;
        return child;
    }

    /// <summary>Sets a serialized field, as the inspector would.</summary>
    static void Set(object component, string field, object value) =>
        component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .SetValue(component, value);
}

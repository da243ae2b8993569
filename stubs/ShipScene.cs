// Stand-in for the game's ship scene: the ship with its roof, the terminal, another upgrade with
// its confirm/deny prompt, a pro flashlight, a level whose map turret has sounds, a charger, the
// player, and a session as host with monsters outside.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Stubs
{
    public static class ShipScene
    {
        public const int Mask = 1 << 0 | 1 << 8 | 1 << 11;
        private static ulong _nextId = 100;

        public static GameObject Box(string name, Transform parent, Vector3 at, Vector3 size, int layer = 8)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            go.AddComponent<BoxCollider>();
            var mesh = new Mesh { vertices = new[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f) } };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit"));
            return go;
        }

        private static T Make<T>(string name, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        private static TerminalNode Node(string text, int unlockable = -1, int cost = 0)
            => new() { displayText = text, clearPreviousText = true, shipUnlockableID = unlockable, itemCost = cost };

        public static void Load()
        {
            Engine.NewScene();
            // Singleton is assigned directly in these stubs, while in Netcode its setter is
            // private and the property is filled in when a manager initializes.
            NetworkManager.Singleton = null;
            Box("Ground", null, new Vector3(0f, -0.5f, 0f), new Vector3(300f, 1f, 300f), 0);
            var ship = new GameObject("HangarShip").transform;
            Box("ShipBody", ship, new Vector3(0f, 2f, 0f), new Vector3(6f, 4f, 8f));

            var horn = new UnlockableItem { unlockableName = "Loud horn", unlockableType = 1, spawnPrefab = true, prefabObject = new GameObject("LoudHorn") };
            var hornBought = Node("Ordered the loud horn! Your new balance is [playerCredits].\n\n", 0, 100);
            hornBought.buyUnlockable = true;
            var hornPrompt = Node("You have requested to order a loud horn. Total cost of item: [totalCost].\n\nPlease CONFIRM or DENY.\n\n", 0, 100);
            hornPrompt.isConfirmationNode = true;
            hornPrompt.terminalOptions = new[]
            {
                new CompatibleNoun(new TerminalKeyword { word = "confirm" }, hornBought),
                new CompatibleNoun(new TerminalKeyword { word = "deny" }, Node("Cancelled order.\n\n")),
            };
            var terminal = Make<Terminal>("Terminal", ship);
            terminal.groupCredits = 1000;
            terminal.terminalNodes = new TerminalNodesList
            {
                allKeywords = new[] { new TerminalKeyword { word = "horn", specialKeywordResult = hornPrompt } },
                specialNodes = new[] { Node("[There was no action supplied with the word.]\n\n"), Node("You could not afford these items!\nYour balance is [playerCredits]. Total cost of these items is [totalCost].\n\n") },
            };

            var pro = Make<FlashlightItem>("FlashlightItem");
            pro.flashlightBulb = Make<Light>("Bulb", pro.transform);
            pro.flashlightBulb.intensity = 486f;
            pro.flashlightBulb.gameObject.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
            pro.flashlightClips = new[] { new AudioClip { name = "FlashlightClick" } };
            pro.flashlightFlicker = new AudioClip { name = "FlashlightFlicker" };
            var mapTurret = Make<Turret>("TurretContainer");
            mapTurret.turretActivate = new AudioClip { name = "TurretActivate" };
            mapTurret.turretDeactivate = new AudioClip { name = "TurretDeactivate" };
            mapTurret.chargingSFX = new AudioClip { name = "TurretCharge" };
            var charger = Make<ItemCharger>("ChargeStation", ship);
            charger.zapAudio = charger.gameObject.AddComponent<AudioSource>();
            charger.zapAudio.clip = new AudioClip { name = "ZapItem" };
            var player = Make<PlayerControllerB>("Player", ship);
            player.gameplayCamera = player.gameObject.AddComponent<Camera>();
            var map = Make<ManualCameraRenderer>("MapScreen", ship);
            map.mesh = map.gameObject.AddComponent<MeshRenderer>();
            map.mesh.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Unlit")), new Material(Shader.Find("HDRP/Lit")) };

            Make<RoundManager>("RoundManager");
            var sor = Make<StartOfRound>("StartOfRound");
            sor.elevatorTransform = ship;
            sor.collidersAndRoomMaskAndDefault = Mask;
            sor.unlockablesList = new UnlockablesList { unlockables = { horn } };
            sor.allItemsList = new AllItemsList { itemsList = { new Item { itemName = "Pro-flashlight", spawnPrefab = pro.gameObject } } };
            sor.levels = new[] { new SelectableLevel { spawnableMapObjects = new[] { new SpawnableMapObject { prefabToSpawn = mapTurret.gameObject } } } };
            sor.mapScreen = map;
            sor.localPlayerController = player;
        }

        public static EnemyAI Monster(string name, Vector3 at)
        {
            var e = Make<EnemyAI>(name);
            e.transform.position = at;
            e.eye = new GameObject("Eye").transform;
            e.eye.SetParent(e.transform, false);
            e.eye.localPosition = new Vector3(0f, 2f, 0f);
            e.enemyType = new EnemyType { enemyName = name };
            e.isOutside = true;
            // Ids are handed out from 100 upward and written straight onto the enemy, while in
            // Netcode a behaviour's NetworkObjectId is read-only and comes from its spawned
            // NetworkObject.
            e.NetworkObjectId = _nextId++;
            RoundManager.Instance.SpawnedEnemies.Add(e);
            return e;
        }

        public static NetworkManager HostSession()
        {
            // StartHost is called on the type here and returns the manager, while in Netcode it is
            // an instance method that returns whether the host started.
            var nm = NetworkManager.StartHost();
            StartOfRound.Instance.inShipPhase = false;
            Monster("Baboon hawk", new Vector3(-2f, 0f, 25f));
            Monster("Forest keeper", new Vector3(4f, 0f, 32f));
            return nm;
        }
    }
}

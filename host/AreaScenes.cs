using System;
using SelroFen.Config;
using SelroFen.Gameplay;
using SelroFen.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SelroFen.Host
{
    /// <summary>
    /// Places into an area scene (Area_Town, Area_Forest, ...) the objects its scene file holds
    /// that the start and arrivals need: the ground, the player spawn point named as world.json
    /// says, and the atlas travel points ("entry" and the region's other travel destinations).
    /// The stand-in loads scenes empty; this fills each area scene as it loads. NPCs, enemies and
    /// other content are placed by tests themselves.
    /// </summary>
    public static class AreaScenes
    {
        /// <summary>Where the player spawn point stands in every area.</summary>
        public static readonly Vector3 SpawnPosition = new Vector3(0f, 0f, -4f);

        /// <summary>Width and depth of the flat ground; its top is at y = 0, centred on the origin.</summary>
        public const float GroundSize = 500f;

        private static WorldConfig s_ShippedWorld;

        /// <summary>
        /// Fills every area scene when it loads from now on. Safe to call again (tests start the
        /// game many times in one process): the handler is never added twice.
        /// </summary>
        public static void Install(WorldConfig shippedWorld)
        {
            s_ShippedWorld = shippedWorld;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            AreaDefinition area = FindArea(scene.name);
            if (area != null)
                Fill(scene, area);
        }

        /// <summary>
        /// The area whose scene this is, from the running server's config when there is one
        /// (it may come from -worldConfig or a local world), else from the shipped world.json.
        /// </summary>
        public static AreaDefinition FindArea(string sceneName)
        {
            WorldConfig running = ServerBootstrap.Instance != null ? ServerBootstrap.Instance.Config : null;
            return FindArea(running, sceneName) ?? FindArea(s_ShippedWorld, sceneName);
        }

        private static AreaDefinition FindArea(WorldConfig world, string sceneName)
        {
            if (world?.areas == null || string.IsNullOrEmpty(sceneName))
                return null;

            foreach (AreaDefinition area in world.areas)
            {
                if (area != null && string.Equals(area.sceneName, sceneName, StringComparison.Ordinal))
                    return area;
            }

            return null;
        }

        /// <summary>Places the area's ground, spawn point and atlas travel points into the scene.</summary>
        public static void Fill(Scene scene, AreaDefinition area)
        {
            GameObject ground = NewObject("Ground", Vector3.zero);
            BoxCollider groundCollider = ground.AddComponent<BoxCollider>();
            groundCollider.size = new Vector3(GroundSize, 1f, GroundSize);
            groundCollider.center = new Vector3(0f, -0.5f, 0f);
            Place(ground, scene);

            string spawnName = string.IsNullOrWhiteSpace(area.spawnPointName) ? "SpawnPoint_" + area.id : area.spawnPointName;
            GameObject spawn = NewObject(spawnName, SpawnPosition);
            PlayerSpawnPoint spawnPoint = spawn.AddComponent<PlayerSpawnPoint>();
            SerializedFields.Set(spawnPoint, "areaId", area.id);
            Place(spawn, scene);

            WorldAtlasCatalog atlas = Resources.Load<WorldAtlasCatalog>(WorldAtlasCatalog.ResourcePath);
            AtlasRegion region = atlas != null ? atlas.Find(area.id) : null;
            bool entryPlaced = false;
            if (region?.landmarks != null)
            {
                foreach (AtlasLandmark landmark in region.landmarks)
                {
                    if (landmark == null || !landmark.travelDestination || string.IsNullOrEmpty(landmark.id))
                        continue;

                    PlaceTravelPoint(scene, area.id, landmark.id, landmark.position);
                    entryPlaced |= landmark.id == "entry";
                }
            }

            // Map travel always lands on "entry", so every area has one even when the atlas
            // does not list it.
            if (!entryPlaced)
                PlaceTravelPoint(scene, area.id, "entry", Vector3.zero);
        }

        private static void PlaceTravelPoint(Scene scene, string areaId, string pointId, Vector3 position)
        {
            GameObject go = NewObject("AtlasPoint_" + pointId, position);
            AtlasTravelPoint point = go.AddComponent<AtlasTravelPoint>();
            point.areaId = areaId;
            point.pointId = pointId;
            Place(go, scene);
        }

        private static GameObject NewObject(string name, Vector3 position)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            return go;
        }

        /// <summary>Moves the finished object into the area scene and wakes it there.</summary>
        private static void Place(GameObject go, Scene scene)
        {
            SceneManager.MoveGameObjectToScene(go, scene);
            go.SetActive(true);
        }
    }
}

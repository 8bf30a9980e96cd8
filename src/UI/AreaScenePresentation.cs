/*
 * Keeps only the local player's current area scene visible among loaded scenes whose names start
 * with Area_. A single persistent instance installs itself after the first scene load, outside
 * batch mode. LateUpdate reapplies visibility only after a scene load or an area change. It
 * records each renderer's, light's and terrain's own state the first time it sees it, so hiding
 * never loses that state, and OnDisable puts those states back.
 */
using FishNet.Object;using UnityEngine;using UnityEngine.SceneManagement;
namespace SelroFen.UI{public sealed class AreaScenePresentation:MonoBehaviour{private readonly System.Collections.Generic.Dictionary<Renderer,bool> _renderers=new();private readonly System.Collections.Generic.Dictionary<Light,bool> _lights=new();private readonly System.Collections.Generic.Dictionary<Terrain,(bool Height,bool Trees)> _terrains=new();private bool _dirty=true;private string _area;[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]private static void Install(){if(Application.isBatchMode||FindAnyObjectByType<AreaScenePresentation>()!=null)return;var host=new GameObject("AreaScenePresentation");DontDestroyOnLoad(host);host.AddComponent<AreaScenePresentation>();}private void OnEnable()=>SceneManager.sceneLoaded+=Loaded;private void Loaded(Scene scene,LoadSceneMode mode)=>_dirty=true;
/// <summary>
/// With no local player, area is null and every area scene is shown. Otherwise a scene is visible
/// when its name equals Area_ plus the area, ignoring case, so area Marsh matches scene area_marsh.
/// </summary>
private void LateUpdate(){var player=PlayerShardController.LocalInstance;string area=player!=null?player.Shard.Area:null;if(!_dirty&&area==_area)return;_area=area;_dirty=false;for(int i=0;i<SceneManager.sceneCount;i++)
{Scene scene=SceneManager.GetSceneAt(i);if(!scene.isLoaded||!scene.name.StartsWith("Area_"))continue;bool visible=area==null||string.Equals(scene.name,"Area_"+area,System.StringComparison.OrdinalIgnoreCase);foreach(var root in scene.GetRootGameObjects())
{foreach(var renderer in root.GetComponentsInChildren<Renderer>(true))
{if(renderer.GetComponentInParent<NetworkObject>()!=null)continue;if(!_renderers.ContainsKey(renderer))_renderers.Add(renderer,renderer.enabled);renderer.enabled=visible&&_renderers[renderer];}
// As with renderers, lights under a NetworkObject are left alone. A light shows only if its scene
// is visible and it was on when first seen.
foreach(var light in root.GetComponentsInChildren<Light>(true))
{if(light.GetComponentInParent<NetworkObject>()!=null)continue;if(!_lights.ContainsKey(light))_lights.Add(light,light.enabled);light.enabled=visible&&_lights[light];}
// Terrains are not filtered by NetworkObject, and they keep their heightmap and foliage flags
// separately.
foreach(var terrain in root.GetComponentsInChildren<Terrain>(true))
{if(!_terrains.ContainsKey(terrain))_terrains.Add(terrain,(terrain.drawHeightmap,terrain.drawTreesAndFoliage));terrain.drawHeightmap=visible&&_terrains[terrain].Height;terrain.drawTreesAndFoliage=visible&&_terrains[terrain].Trees;}
}}
// Entries whose objects were destroyed, for example with an unloaded scene, compare equal to null
// and are dropped.
var deletedRenderers=new System.Collections.Generic.List<Renderer>();foreach(var pair in _renderers)if(pair.Key==null)deletedRenderers.Add(pair.Key);foreach(var renderer in deletedRenderers)_renderers.Remove(renderer);
var deletedLights=new System.Collections.Generic.List<Light>();foreach(var pair in _lights)if(pair.Key==null)deletedLights.Add(pair.Key);foreach(var light in deletedLights)_lights.Remove(light);
var deletedTerrains=new System.Collections.Generic.List<Terrain>();foreach(var pair in _terrains)if(pair.Key==null)deletedTerrains.Add(pair.Key);foreach(var terrain in deletedTerrains)_terrains.Remove(terrain);}
/// <summary>
/// Restores every recorded state and clears the caches; setting _dirty makes a later re-enable
/// capture the states afresh.
/// </summary>
private void OnDisable()
{SceneManager.sceneLoaded-=Loaded;foreach(var pair in _renderers)if(pair.Key!=null)pair.Key.enabled=pair.Value;foreach(var pair in _lights)if(pair.Key!=null)pair.Key.enabled=pair.Value;foreach(var pair in _terrains)if(pair.Key!=null){pair.Key.drawHeightmap=pair.Value.Height;pair.Key.drawTreesAndFoliage=pair.Value.Trees;}_renderers.Clear();_lights.Clear();_terrains.Clear();_dirty=true;}
}}

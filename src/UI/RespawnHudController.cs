/*
 * Shows GameplayHud's "Respawn" panel whenever the active Feralis has no health left, and turns
 * its button into a respawn request on the local PlayerShardController. A single instance is
 * created before the first scene loads and survives scene changes. After each scene load it
 * searches all loaded scenes for the panel and button again, moving its click listener to the
 * newly found button. Roster changes and RefreshCurrentState update the panel's visibility and the
 * button's state.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SelroFen.Feralis;
namespace SelroFen.UI
{
	[DefaultExecutionOrder(-275)]
	public sealed class RespawnHudController : MonoBehaviour
	{
		public static RespawnHudController Instance{get;private set;}
		GameObject _panel;
		Button _respawnButton;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void Install()
		{
			// Skipped in batch mode and when an instance already exists.
			if(Application.isBatchMode||Instance!=null) return;
			var owner=new GameObject(nameof(RespawnHudController));
			DontDestroyOnLoad(owner);
			owner.AddComponent<RespawnHudController>();
		}

		void Awake()
		{
			Instance=this;
			FeralisRosterState.Changed+=Refresh;
			SceneManager.sceneLoaded+=OnSceneLoaded;
		}

		/// <summary>
		/// Start and sceneLoaded can both bind for the first scene; this does no harm because Bind
		/// removes its listener before adding it again.
		/// </summary>
		void Start()=>Bind();

		void OnDestroy()
		{
			SceneManager.sceneLoaded-=OnSceneLoaded;
			FeralisRosterState.Changed-=Refresh;
			if(_respawnButton!=null) _respawnButton.onClick.RemoveListener(RequestRespawn);
			if(Instance==this) Instance=null;
		}

		void OnSceneLoaded(Scene scene,LoadSceneMode mode)=>Bind();

		void Bind()
		{
			Transform hud=FindInLoadedScenes("GameplayHud");
			Transform panel=hud!=null?FindDescendant(hud,"Respawn"):null;
			Transform button=panel!=null?FindDescendant(panel,"RespawnButton"):null;
			// The listener comes off the previous button before the reference is replaced, so a
			// stale button cannot keep sending requests.
			if(_respawnButton!=null) _respawnButton.onClick.RemoveListener(RequestRespawn);
			_panel=panel?.gameObject;
			_respawnButton=button?.GetComponent<Button>();
			if(_respawnButton!=null) _respawnButton.onClick.AddListener(RequestRespawn);
			else if(_panel!=null) Debug.LogWarning("GameplayHud/Respawn is missing its RespawnButton Button component.",_panel);
			// Refresh does nothing if no panel was found.
			Refresh();
		}

		void RequestRespawn()
		{
			// Ignores the click if the active Feralis has recovered in the meantime.
			if(!IsActiveFeralisDefeated()) return;
			var shard=PlayerShardController.LocalInstance;
			if(shard==null) { Refresh(); return; }
			// The button stays disabled until the next Refresh, such as a roster change, which
			// stops repeated requests.
			if(_respawnButton!=null) _respawnButton.interactable=false;
			shard.RequestRespawn();
		}

		public void RefreshCurrentState()=>Refresh();

		void Refresh()
		{
			if(_panel==null) return;
			bool defeated=IsActiveFeralisDefeated();
			_panel.SetActive(defeated);
			if(_respawnButton!=null) _respawnButton.interactable=defeated&&PlayerShardController.LocalInstance!=null;
		}

		static bool IsActiveFeralisDefeated()
		{
			// An empty roster counts as not defeated. ActiveIndex is clamped, so an index of 5
			// with 3 members reads member 2.
			var members=FeralisRosterState.Members; if(members.Length==0) return false;
			int index=Mathf.Clamp(FeralisRosterState.ActiveIndex,0,members.Length-1);
			return members[index].CurrentHealth<=0;
		}

		/// <summary>
		/// Returns the first match in scene order, searching each root depth-first by
		/// case-insensitive name.
		/// </summary>
		static Transform FindInLoadedScenes(string objectName)
		{
			for(int sceneIndex=0;sceneIndex<SceneManager.sceneCount;sceneIndex++)
			{
				var scene=SceneManager.GetSceneAt(sceneIndex); if(!scene.isLoaded) continue;
				foreach(var root in scene.GetRootGameObjects()) { var found=FindDescendant(root.transform,objectName); if(found!=null)return found; }
			}
			return null;
		}

		static Transform FindDescendant(Transform root,string objectName)
		{
			// The root itself is checked before its children, and children are checked in order.
			if(string.Equals(root.name,objectName,System.StringComparison.OrdinalIgnoreCase))return root;
			for(int i=0;i<root.childCount;i++) { var found=FindDescendant(root.GetChild(i),objectName); if(found!=null)return found; }
			return null;
		}
	}
}

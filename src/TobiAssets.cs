using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using RoR2;
using R2API;
namespace TobiramaSenju {
[Serializable] public class PoseData{public float[] p,q,s;} [Serializable] public class BoneData{public string name;public int parent;public PoseData rest;}
[Serializable] public class MeshData{public string name,texture;public float[] color,v,n,uv,bw;public int[] bi,tri;}
[Serializable] public class ClipData{public string name;public float duration;public bool loop;public FrameData[] frames;}
[Serializable] public class FrameData{public PoseData[] bones;} [Serializable] public class ModelData{public BoneData[] bones;public MeshData[] meshes;public ClipData[] clips;}
public static class FinalIcons {
 public static Sprite Load(int index){string[] names={"Primary","WaterDragon","FlyingRaijin","TandemBombs"};Texture2D tex=new Texture2D(2,2,TextureFormat.RGBA32,false);ImageConversion.LoadImage(tex,File.ReadAllBytes(Path.Combine(Visual.Assets,"Icons",names[index]+".png")));tex.wrapMode=TextureWrapMode.Clamp;tex.filterMode=FilterMode.Bilinear;return Sprite.Create(tex,new Rect(0,0,tex.width,tex.height),new Vector2(.5f,.5f),100);}}
public class TobiItemDisplays:MonoBehaviour{
 public ItemDisplayRuleSet originalRules;CharacterModel model;float until;
 /// <summary>
 /// Clears the rule set before Start runs so no item displays are built. The original rule set is
 /// kept on the component.
 /// </summary>
 public static void Install(GameObject root){CharacterModel m=root.GetComponent<CharacterModel>();if(!m)return;TobiItemDisplays d=root.GetComponent<TobiItemDisplays>()??root.AddComponent<TobiItemDisplays>();d.originalRules=m.itemDisplayRuleSet;m.itemDisplayRuleSet=null;}
 /// <summary>
 /// Calls private CharacterModel methods through reflection. If a method isn't found the call is
 /// skipped, so the hiding simply doesn't happen.
 /// </summary>
 void Start(){model=GetComponent<CharacterModel>();if(!originalRules)originalRules=model.itemDisplayRuleSet;model.itemDisplayRuleSet=null;until=Time.time+2f;BindingFlags flags=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;typeof(CharacterModel).GetMethod("DisableAllItemDisplays",flags)?.Invoke(model,null);if(model.body&&model.body.inventory)typeof(CharacterModel).GetMethod("SetEquipmentDisplay",flags)?.Invoke(model,new object[]{EquipmentIndex.None});RemoveExisting();}
 void RemoveExisting(){foreach(ItemDisplay d in GetComponentsInChildren<ItemDisplay>(true))if(d.gameObject!=gameObject){d.gameObject.SetActive(false);UnityEngine.Object.Destroy(d.gameObject);}}
 /// <summary>
 /// The rule set is cleared again every frame in case something restores it. For the first 2 s, any
 /// displays that appear are also removed.
 /// </summary>
 void LateUpdate(){if(model)model.itemDisplayRuleSet=null;if(Time.time<until)RemoveExisting();}
}}

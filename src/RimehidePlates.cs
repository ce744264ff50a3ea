/*
 * Builds and removes up to six ice plate objects on a creature's bones, using the mesh and
 * materials of the current scene's Crystal prefab. Set hands the wanted stage to a
 * RimehidePlateSet, which calls back into Build for each plate to add and Remove for each plate to
 * drop. The donor mesh and materials are static, so all instances share them, and they are looked
 * up again only when the scene changes or Reset runs. Bones and the LODGroup are found once per
 * instance, on the first Build, and each new or removed renderer is added to or taken out of every
 * LOD level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using CyriBex.Core;

namespace CyriBex.Creatures
{
    // Ice plates on a creature's bones, drawn with the Crystal prefab's mesh and materials.
    // Nothing is built without a graphics device.
    internal sealed class RimehidePlates
    {
          /// <summary>
          /// The scene the donor was last looked up in; Donor compares it with ZNetScene.instance
          /// to decide whether the cached mesh still applies.
          /// </summary>
          static ZNetScene _scene;
          static Mesh _mesh;
          static Material[] _materials;

        readonly GameObject[] _plates=new GameObject[ RimehidePlateRules.Plates];
        readonly Transform[] _bones=new Transform[ RimehidePlateRules.Plates];
        readonly RimehidePlateSet _set=new RimehidePlateSet();
        readonly Func<int,bool> _build;
        readonly Action<int> _remove;
        Character _character;
        LODGroup _lod;
        bool _resolved;
        List<Vector3> _broken;

        /// <summary>
        /// The delegates are made once here, so each Set and Clear passes the same instances
        /// instead of converting the methods again.
        /// </summary>
        internal RimehidePlates(){_build=Build;_remove=Remove;}
        internal static void Reset(){_scene=null;_mesh=null;_materials=null;}

        internal void Set(Character character,int stage,List<Vector3> broken=null)
        {
            if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null)return;
            _character=character;
            // Plates destroyed elsewhere (the Unity object compares equal to null) are marked lost
            // first, so the set sees them as missing and Build makes them again at the same stage.
            for(int i=0;i<_plates.Length;i++) if(_set.Has(i) && _plates[i]==null) _set.Lost(i);
            // While the set runs, Remove records each removed plate's world position into this
            // list if one was given; it is dropped afterwards so a later Clear records nothing.
            _broken=broken;
            _set.Set(stage ,_build ,_remove);
            _broken=null;
        }

        internal void Clear(){_set.Clear(_remove);}

        void Remove(int index)
        {
            // The slot is emptied before the null check, so a plate already destroyed elsewhere
            // still leaves an empty slot.
            var plate=_plates[index];_plates[index]=null;
            if(plate==null) return;
            _broken?.Add(plate.transform.position);
            // The renderer leaves every LOD level before the object goes; SetActive(false) hides
            // it at once, since Destroy only takes effect at the end of the frame.
            Lod(plate.GetComponent<MeshRenderer>() ,false);
            plate.SetActive(false);
            UnityEngine.Object.Destroy(plate);
        }

          static bool Donor()
          {
              var scene=ZNetScene.instance;
              if(scene==null) return false;
              // Same scene: the cached result is reused, so a failed lookup keeps returning false
              // without warning again until the scene changes or Reset runs.
              if(scene==_scene) return _mesh!=null;
              _scene=scene;
              _mesh=null;_materials=null;
              var crystal=scene.GetPrefab(RimehidePlateRules.Donor);
              var filter=crystal==null ? null : crystal.GetComponentInChildren<MeshFilter>(true);
              var renderer=filter==null ? null : filter.GetComponent<MeshRenderer>();
              if(filter==null || filter.sharedMesh==null || renderer==null)
              {
                  MwLog.WarnOnce("creatures.rimehide.plates.donor","Frost shell plates left out: "
                      +(crystal==null ?"no Crystal prefab" :"no mesh on Crystal"));
                  return false;
              }
              _mesh=filter.sharedMesh;
              _materials=renderer.sharedMaterials;
              return true;
          }

        void Resolve()
        {
            // Set first, so the bone search runs only once; a bone not found then stays null and
            // its plate is never built.
            _resolved=true;
            _lod=_character.GetComponentInChildren<LODGroup>(true);
            // The first matching child fills each slot, and both spine plates name the same bone,
            // so they share one transform.
            foreach(var child in _character.GetComponentsInChildren<Transform>(true)) for(int i=0;i<_bones.Length;i++)
            {
                if(_bones[i]==null && child.name==RimehidePlateRules.Fit(i).Bone) _bones[i]=child;
            }
            for(int i=0;i<_bones.Length;i++) if(_bones[i]==null)
                MwLog.WarnOnce("creatures.rimehide.plates.bone","Frost shell plate left out: no bone " +RimehidePlateRules.Fit(i).Bone);
        }

        bool Build(int index)
        {
            // A false return leaves the plate unshown, so the next Set sees it still wanted and
            // tries again.
            if(_character==null || !Donor())return false;
            if(!_resolved) Resolve();
            var bone=_bones[index];
            if(bone==null)return false;
            var fit=RimehidePlateRules.Fit(index);

            // In the bone's own units, or what the bone is scaled by is counted twice over.
            float unit=RimehidePlateRules.Local(1f ,bone.lossyScale.x ,_character.transform.lossyScale.x);
            // Rejects zero, negative and NaN units (NaN fails the > test), which would give a
            // degenerate scale.
            if(!(unit>0)) return false;

            var bounds=_mesh.bounds;
            // For a mesh of size (0.5, 2, 1), height is y, thickness is x and width is z, so a
            // spine plate's y scale is 1.00/2 times unit.
            RimehidePlateRules.Axes(bounds.size.x,bounds.size.y ,bounds.size.z ,out int height ,out int width ,out int thickness);
            var want=Vector3.zero;
            want[height]=RimehidePlateRules.Stretch(fit.Height ,bounds.size[height])*unit;
            want[width]=RimehidePlateRules.Stretch(fit.Width ,bounds.size[width])*unit;
            want[thickness]=RimehidePlateRules.Stretch(fit.Thickness ,bounds.size[thickness])*unit;
            var heightAxis=Vector3.zero;heightAxis[height]=1f;
            var thicknessAxis=Vector3.zero;thicknessAxis[thickness]=1f;
            // The inverse look rotation turns the mesh's thickness axis onto local z and its
            // height axis onto local y, and the fit's angles are applied after that.
            var turn=Quaternion.Euler(fit.Pitch,fit.Yaw,fit.Roll)*Quaternion.Inverse(Quaternion.LookRotation(thicknessAxis ,heightAxis));

            // The plate takes the bone's layer, so it is drawn and culled with the creature.
            var plate=new GameObject(RimehidePlateRules.PlateName){layer=bone.gameObject.layer};
            // With worldPositionStays false, the rotation, scale and position set next are
            // relative to the bone.
            plate.transform.SetParent(bone ,false);
            plate.transform.localRotation=turn;
            plate.transform.localScale=want;
            // The mesh centre, not its pivot, lands on the fit position.
            plate.transform.localPosition=new Vector3(fit.X,fit.Y,fit.Z)*unit -turn*Vector3.Scale(want ,bounds.center);
            plate.AddComponent<MeshFilter>().sharedMesh=_mesh;
            var renderer=plate.AddComponent<MeshRenderer>();
            renderer.sharedMaterials=_materials;
            Lod(renderer ,true);
            // The slot is filled only on success, so failed builds leave it empty.
            _plates[index]=plate;
            return true;
        }

        void Lod(Renderer renderer,bool add)
        {
            if(_lod==null || renderer==null) return;
            // GetLODs returns copies; the edits below take effect only through SetLODs.
            var lods=_lod.GetLODs();
            for(int l=0;l<lods.Length;l++)
            {
                var keep=new List<Renderer>();
                // Null entries and any earlier copy of this renderer are dropped, so adding never
                // duplicates it and removing takes it out of every level.
                if(lods[l].renderers!=null) foreach(var listed in lods[l].renderers) if(listed!=null && listed!=renderer) keep.Add(listed);
                if(add) keep.Add(renderer);
                lods[l].renderers=keep.ToArray();
            }
            _lod.SetLODs(lods);
        }
    }
}

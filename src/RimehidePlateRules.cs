using System;
using UnityEngine;
using CyriBex.Creatures.Content;
 
namespace CyriBex.Creatures
{
    // Where one plate sits on its bone, and how large it is.
    public sealed class RimehidePlateFit
    {
        public string Bone;
        public float X,Y,Z;
        public float Pitch,Yaw,Roll;
        public float Width,Height,Thickness;
    }
 
    // Six plates in three groups of two: the spine, the upper arms and the forearms.
    public static class RimehidePlateRules
    {
        public const string PlateName="Rimehide ice plate";
        public const string Donor="Crystal";
        public const int Plates=6;
        public const int Groups=3;
 
        // Stage 0 shows no plates; each stage adds one group.
        public static bool Visible(int stage,int group){return group>=1 && group<=Groups && stage>=group;}
        /// <summary>
        /// Indices 0 and 1 fall in group 1, 2 and 3 in group 2, and 4 and 5 in group 3.
        /// </summary>
        public static int GroupOf(int index){return index/2+1;}
        public static bool Shown(int stage,int index){return index>=0 && index<Plates && Visible(stage,GroupOf(index));}
        public static int Count(int stage){int n=0;for(int i=0;i<Plates;i++) if(Shown(stage,i)) n++;return n;}
 
        public static RimehidePlateFit Fit(int index)
        {
            // An out-of-range index gives null rather than throwing.
            if(index<0 || index>=Plates) return null;
            return Fits[index];
        }
 
        // The right arm and forearm mirror the left.
        private static RimehidePlateFit[] Create()
        {
            var spineL=new RimehidePlateFit{Bone="Spine1",Y=0.20f,Z=-0.34f,Yaw=180f,Roll=8f,Width=0.80f,Height=1.00f,Thickness=0.30f};
            var spineR=new RimehidePlateFit{Bone="Spine1",Y=0.20f,Z=0.36f,Roll=-8f,Width=0.80f,Height=1.00f,Thickness=0.30f};
            var armL=new RimehidePlateFit{Bone="LeftArm",X=-0.20f,Y=0.36f,Yaw=-90f,Width=0.42f,Height=0.62f,Thickness=0.22f};
            var foreL=new RimehidePlateFit{Bone="LeftForeArm",X=-0.16f,Y=0.27f,Yaw=-90f,Width=0.36f,Height=0.50f,Thickness=0.20f};
            // The order must match GroupOf: spine pair first, then upper arms, then forearms. The
            // spine plates are set apart by Z, so they are written out rather than mirrored.
            return new[]{spineL ,spineR ,armL ,Mirror(armL,"RightArm"),foreL ,Mirror(foreL,"RightForeArm")};
        }
 
        /// <summary>
        /// Across the side plane X, Yaw and Roll flip sign, while Y, Z, Pitch and size stay as they
        /// are.
        /// </summary>
        public static RimehidePlateFit Mirror(RimehidePlateFit fit,string bone)
        {
            return new RimehidePlateFit
            {
                Bone=bone ,X=-fit.X,Y=fit.Y ,Z=fit.Z ,Pitch=fit.Pitch ,Yaw=-fit.Yaw ,Roll=-fit.Roll ,
                Width=fit.Width ,Height=fit.Height ,Thickness=fit.Thickness
            };
        }
 
        // Undoes the bone's scale so the plate ends up this size on the character.
        public static float Local(float metres,float boneWorldScale,float rootWorldScale)
        {
            return CreatureLookRules.JointScale(metres ,boneWorldScale ,rootWorldScale);
        }
 
        // Which mesh edge is height, width and thickness: the longest, the middle and the shortest.
        public static void Axes(float x,float y,float z,out int height,out int width,out int thickness)
        {
            float[] sizes={x,y,z};
            // Height keeps the first strictly largest edge and thickness the last smallest, so
            // equal edges still split. For example, sizes 1,1,1 give height 0, width 1 and
            // thickness 2.
            height=0;thickness=0;
            for(int i=1;i<3;i++)
            {
                if(sizes[i]>sizes[height]) height=i;
                if(sizes[i]<=sizes[thickness]) thickness=i;
            }
            // The two can only meet when the comparisons all fail, as with NaN sizes. In that case
            // z becomes the height and x the thickness.
            if(height==thickness){height=2;thickness=0;}
            width=3-height-thickness;
        }
 
        // Scale that brings a mesh edge of this size to the wanted length.
        public static float Stretch(float wanted,float size)
        {
            // The floor keeps a zero edge from dividing by zero. For example, wanted 0.8 on an
            // edge of 2 gives 0.4, and an edge of 0 gives 8000.
            return wanted/System.Math.Max(0.0001f,size);
        }

        /// <summary>
        /// This is built once, after the methods it calls, and all callers share these instances.
        /// </summary>
        private static readonly RimehidePlateFit[] Fits=Create();
    }
 
    // Which plates a creature has now.
    public sealed class RimehidePlateSet
    {
        readonly bool[] shown=new bool[RimehidePlateRules.Plates];
        public int Count{get;private set;}
 
        public bool Has(int index){return index>=0 && index<shown.Length && shown[index];}
        /// <summary>
        /// Nothing changes for a plate that is not shown, so Count never drops below the plates
        /// actually held.
        /// </summary>
        public void Lost(int index){if(!Has(index)) return;shown[index]=false;Count--;}
 
        // Returns how many plates were removed.
        public int Set(int stage,Func<int,bool> build,Action<int> remove)
        {
            int removed=0;
            for(int i=0;i<shown.Length;i++)
            {
                bool wanted=RimehidePlateRules.Shown(stage,i);
                // Plates already in the wanted state are left untouched, so repeating a stage
                // costs nothing.
                if(wanted==shown[i]) continue;
                if (!wanted)
                {
                    remove(i);
                    shown[i]=false;Count--;removed++;
                }
                else if(build(i)) {shown[i]=true;Count++;}
            }
            return removed;
        }
 
        /// <summary>
        /// Stage 0 wants no plate, so build is never called and null is allowed here.
        /// </summary>
        public int Clear(Action<int> remove){return Set(0,null ,remove);}
    }
}

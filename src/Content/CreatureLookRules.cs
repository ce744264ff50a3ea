/*
 * Holds a fixed table of creature looks, each a tint plus props and weapon placements, indexed by
 * creature name and by attack name. The other helpers support attaching props: cutting an attach
 * path to its root, undoing joint and held-root scaling, checking weapon fits and prop components,
 * and classifying tints by hue.
 */
namespace CyriBex.Creatures.Content
{using System;using System.Collections.Generic;

/// <summary>
/// Scale and the three axis scales default to 1, so a prop that sets none keeps its size; in the
/// table only Held sets Native.
/// </summary>
public sealed class LookProp{public string Item,Path,Joint;public bool Native;public float X,Y,Z,Pitch,Yaw,Roll;public float Scale=1,ScaleX=1,ScaleY=1,ScaleZ=1;}
public sealed class WeaponLook{public string Attack,Model;public float Scale=1;public float X,Y,Z,Pitch,Yaw,Roll;}
/// <summary>
/// Props and Weapons default to empty arrays, so IndexWeapons can walk any look without a null
/// check.
/// </summary>
public sealed class CreatureLook{public string Name;public float R,G,B;public LookProp[] Props=new LookProp[0];public WeaponLook[] Weapons=new WeaponLook[0];}
public static class CreatureLookRules
{
    public const string RightHand="RightHand",LeftHand="LeftHand",Helmet="Helmet";
    public const float EyeGlow=1.5f;

    public static IReadOnlyList<CreatureLook> All => Table;

    /// <summary>
    /// Every look name and attack name here must be unique, because Index and IndexWeapons use
    /// Dictionary.Add and a duplicate throws while the type initializes. Only the headsman sets a
    /// weapon Model; Ossuary weapons leave it null and the stonecaster has none.
    /// </summary>
    static CreatureLook[] Create()
    {
        CreatureLook[] table=
        {
            Ossuary("Knifer",.55f,1,0,1.5f,Held("KnifeCopper","attach/knife",LeftHand,1.5f)),
            Ossuary("Blademan",.05f,.40f,1,1.25f,Held("ShieldBanded","attach/model",LeftHand),Held("HelmetBronze","attach/bronzehelmet",Helmet)),
            Ossuary("Hewer",1,.10f,.60f,1.7f,Held("HelmetLeather","attach/bronzehelmet",Helmet)),
            Ossuary("Crusher",.10f,1,.20f,1.35f,Held("ShieldBoneTower","attach/default",LeftHand),Held("HelmetIron","attach/bronzehelmet",Helmet)),
            Ossuary("Lancer",0,.85f,1,1.3f,Held("ShieldBronzeBuckler","attach/model (1)",LeftHand),Held("HelmetPadded","attach/default",Helmet)),
            Ossuary("Reaper",.75f,.10f,1,1.15f,Held("HelmetRoot","attach/AbominationHelmet/default",Helmet)),
            Ossuary("Archer",0,1,.6f,1.25f,Held("HelmetDrake","attach/default",Helmet)),
            Ossuary("Bolter",.35f,.2f,1,1.15f,new LookProp{Item="ShieldWoodTower",Path="attach/default",Joint="Spine2",Y=-0.55f,Z=-0.22f,Pitch=6,ScaleX=0.7f,ScaleY=0.7f,ScaleZ=0.7f}),
            new CreatureLook{Name="MW_CryptHeadsman",R=1,G=.06f,B=.04f,
                Weapons=new[]{new WeaponLook{Attack="MW_AtkCryptHeadsman",Model="Battleaxe",Scale=1.2f}},
                Props=new[]{
                    new LookProp{Item="TrophySkeleton",Path="attach/model",Joint="Hips",X=.24f,Y=-.05f,Z=.12f,Yaw=25,ScaleX=.9f,ScaleY=.9f,ScaleZ=.9f},
                    new LookProp{Item="TrophySkeleton",Path="attach/model",Joint="Hips",X=-.24f,Y=-.05f,Z=.12f,Yaw=-25,ScaleX=.9f,ScaleY=.9f,ScaleZ=.9f}}},
            new CreatureLook{Name="MW_GreydwarfStonecaster",R=1,G=.3f,B=0,
                Weapons=new WeaponLook[0],
                Props=new[]{
                    Stone("spine3",0,.02f,-.30f,20,0,10,1),
                    Stone("spine3",-.2f,-.2f,-.26f,0,60,-15,.8f),
                    Stone("spine3",.19f,-.22f,-.25f,-10,120,20,.75f),
                    new LookProp{Item="skeleton_bow",Path="attach/bow/Cube",Joint="l_hand",Y=-.33f,ScaleX=.025f,ScaleY=.6f,ScaleZ=.025f},
                    Stone("l_hand",0,-.66f,0,0,30,0,.45f)}}
        };
        return table;
    }
    /// <summary>
    /// Derives both names from one suffix: Knifer gives MW_OssuaryKnifer with the attack
    /// MW_AtkOssuaryKnifer.
    /// </summary>
    static CreatureLook Ossuary(string suffix,float r,float g,float b,float weaponScale,params LookProp[] props)
    {
        return new CreatureLook{Name="MW_Ossuary"+suffix,R=r,G=g,B=b,Props=props,
            Weapons=new[]{new WeaponLook{Attack="MW_AtkOssuary"+suffix,Scale=weaponScale}}};
    }
    static LookProp Held(string item,string path,string joint,float scale=1)
        => new LookProp{Item=item,Path=path,Joint=joint,Native=true,Scale=scale};
    /// <summary>
    /// Flattens the stone in depth: size .8 gives scales 1.12, 1.12 and .528.
    /// </summary>
    static LookProp Stone(string joint,float x,float y,float z,float pitch,float yaw,float roll,float size)
        => new LookProp{Item="Stone",Path="attach/model",Joint=joint,X=x,Y=y,Z=z,
            Pitch=pitch,Yaw=yaw,Roll=roll,ScaleX=1.4f*size,ScaleY=1.4f*size,ScaleZ=.66f*size};
    static Dictionary<string,CreatureLook> Index()
    {var lookup=new Dictionary<string,CreatureLook>(StringComparer.Ordinal);foreach(var look in Table)lookup.Add(look.Name,look);return lookup;}
    static Dictionary<string,WeaponLook> IndexWeapons()
    {var lookup=new Dictionary<string,WeaponLook>(StringComparer.Ordinal);foreach(var look in Table)foreach(var weapon in look.Weapons)lookup.Add(weapon.Attack,weapon);return lookup;}

    /// <summary>
    /// Keeps the part before the first slash: "attach/model (1)" gives "attach", a path without a
    /// slash comes back whole, and null or empty gives null.
    /// </summary>
    public static string AttachRoot(string path)
    {
        if(string.IsNullOrEmpty(path))return null;
        var slash=path.IndexOf('/');
        return slash<0?path:path.Substring(0,slash);
    }
    /// <summary>
    /// The null check avoids the ArgumentNullException that Dictionary.TryGetValue throws on a null
    /// key; an unknown name also gives null.
    /// </summary>
    public static CreatureLook For(string prefab)
    {CreatureLook look;return prefab!=null&&ByName.TryGetValue(prefab,out look)?look:null;}
    public static WeaponLook Weapon(string attack)
    {WeaponLook look;return attack!=null&&ByAttack.TryGetValue(attack,out look)?look:null;}
    public static bool IsEye(string materialName)
        => materialName!=null&&materialName.IndexOf("eye",StringComparison.OrdinalIgnoreCase)>=0;

    /// <summary>
    /// Gives the local scale that makes a child the wanted size relative to the root: wanted 1,
    /// root 2, joint 4 gives .5. A zero, negative, NaN or infinite scale on either side returns 0.
    /// </summary>
    public static float JointScale(float wanted,float jointWorldScale,float rootWorldScale)
    {
        if(!(jointWorldScale>0)||!(rootWorldScale>0)||float.IsInfinity(jointWorldScale)||float.IsInfinity(rootWorldScale))return 0;
        return wanted*rootWorldScale/jointWorldScale;}
    public static bool ValidScale(float value)=>value>0&&value<=10&&!float.IsNaN(value);
    /// <summary>
    /// A weapon has a fit when any offset or angle is set.
    /// </summary>
    public static bool HasFit(WeaponLook weapon)
        => weapon!=null&&(weapon.X!=0||weapon.Y!=0||weapon.Z!=0||weapon.Pitch!=0||weapon.Yaw!=0||weapon.Roll!=0);
    /// <summary>
    /// Offsets within 2 and angles within a turn, all finite.
    /// </summary>
    public static bool ValidFit(WeaponLook weapon)
        => weapon!=null&&Math.Abs(weapon.X)<=2&&Math.Abs(weapon.Y)<=2&&Math.Abs(weapon.Z)<=2
            &&Math.Abs(weapon.Pitch)<=360&&Math.Abs(weapon.Yaw)<=360&&Math.Abs(weapon.Roll)<=360;
    /// <summary>
    /// The offset under a scaled held root, so the model moves by the offset itself: .2 under a
    /// scale of 2 gives .1. A zero, negative or NaN scale gives 0.
    /// </summary>
    public static float FitOffset(float offset,float scale)=>scale>0?offset/scale:0;
    public static bool IsGeometry(string componentType)
        => componentType=="Transform"||componentType=="MeshFilter"||componentType=="MeshRenderer";
    /// <summary>
    /// Returns the first type that is not plain geometry, "missing component" for a null entry, and
    /// null when all entries are geometry or the list is null.
    /// </summary>
    public static string NotGeometry(IEnumerable<string> componentTypes)
    {
        if(componentTypes==null)return null;
        foreach(var type in componentTypes)if(!IsGeometry(type))return type??"missing component";
        return null;
    }
    /// <summary>
    /// Computes the HSV hue in degrees, from 0 up to 360; zero chroma or NaN input returns -1. For
    /// (1, .1, .6), red is the max and chroma is .9, so (.1-.6)/.9 is -.556, which gives -33.3
    /// degrees, wrapped to 326.7.
    /// </summary>
    public static float Hue(float r,float g,float b)
    {
        var max=Math.Max(r,Math.Max(g,b));var min=Math.Min(r,Math.Min(g,b));var chroma=max-min;
        if(!(chroma>0))return -1;
        float hue;
        if(max==r)hue=(g-b)/chroma;else if(max==g)hue=2+(b-r)/chroma;else hue=4+(r-g)/chroma;
        hue*=60;return hue<0?hue+360:hue;
    }
    /// <summary>
    /// Measures the shorter way round the circle: 350 and 10 differ by 340, which becomes 20.
    /// </summary>
    public static float HueDistance(float a,float b)
    {var distance=Math.Abs(a-b)%360;return distance>180?360-distance:distance;}
    /// <summary>
    /// The range 30 to 70 is inclusive and a gray's -1 never counts; (1, .5, 0) has hue 30 and is
    /// gold.
    /// </summary>
    public static bool IsGold(float r,float g,float b) { var hue=Hue(r,g,b);return hue>=GoldHueMin&&hue<=GoldHueMax; }
    public const float GoldHueMin=30,GoldHueMax=70;
    /// <summary>
    /// Static initializers run in textual order, so Table must stay above ByName and ByAttack;
    /// their builders read it and would otherwise walk a null array.
    /// </summary>
    static readonly CreatureLook[] Table=Create();
    static readonly Dictionary<string,CreatureLook> ByName=Index();
    static readonly Dictionary<string,WeaponLook> ByAttack=IndexWeapons();
}
}

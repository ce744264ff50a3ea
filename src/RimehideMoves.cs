/*
 * Gives one creature prefab a frost shell and a telegraphed ground slam, keeping their shared
 * state in the creature's ZDO so every client can draw it while only the owner changes it. A
 * throttled Refresh advances the shell through RimehideMoveRules, then drives plates, tint and
 * break particles from the stored stage. Incoming hits reach AcceptHit through a transpiled
 * RPC_Damage, where physical damage is reduced and fire or lightning strips the shell. The slam
 * begins when a StartAttack prefix intercepts an AI attack: it announces a warning and holds the
 * creature still, then replays the attack itself and binds it, so the attack's trigger launches an
 * expanding frost wave instead of the native hit. Init must run before instances tick.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.Creatures.Content;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyriBex.Creatures {
  internal sealed class RimehideMoves:MonoBehaviour {
    /// <summary>
    /// Data() returns null for any ZDO with a different prefab hash, so on other creatures the
    /// component only tears down.
    /// </summary>
    private static readonly int PrefabHash=StringExtensionMethods.GetStableHashCode("MW_RimehideJotun");
    /// <summary>
    /// Shell times are stored as ticks (1e7 per second) and read back as seconds.
    /// </summary>
    private static readonly int StageKey=StringExtensionMethods.GetStableHashCode("cyribex.rimehide.shell.stage");
    private static readonly int StripKey=StringExtensionMethods.GetStableHashCode("cyribex.rimehide.shell.nextStrip");
    private static readonly int CalmKey=StringExtensionMethods.GetStableHashCode("cyribex.rimehide.shell.calmSince");
    /// <summary>
    /// Characters in this hold have EquipBestWeapon skipped and, on the owner, their move direction
    /// zeroed by the patches below.
    /// </summary>
    private static readonly RimehideSlamHold<Character> Pending=new RimehideSlamHold<Character>();
    /// <summary>
    /// Enabled instances, so setting changes and the ledger teardown can reach every live creature.
    /// </summary>
    private static readonly HashSet<RimehideMoves> Live=new HashSet<RimehideMoves>();
    /// <summary>
    /// Next allowed slam time, in ticks. The wave keys that follow publish the active wave's start
    /// tick, origin and direction so non-owner clients can draw its pulses.
    /// </summary>
    private static readonly int SlamNextKey=StringExtensionMethods.GetStableHashCode("cyribex.rimehide.slam.next");
    private static readonly int WaveStartKey=StringExtensionMethods.GetStableHashCode("cyribex.rimehide.slam.wave");
    private static readonly int WavePointKey=StringExtensionMethods.GetStableHashCode("cyribex.rimehide.slam.point");
    private static readonly int WaveDirectionKey=StringExtensionMethods.GetStableHashCode("cyribex.rimehide.slam.direction");
    private static readonly int SolidMask=LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","vehicle");
    /// <summary>
    /// Scratch list shared by all instances: RimehidePlates.Set fills it with broken plate points
    /// and BreakVisual reads it. Refresh empties it on every path so no points carry into another
    /// creature's refresh.
    /// </summary>
    private static readonly List<Vector3> Broken=new List<Vector3>();
    /// <summary>
    /// Passed to WaveVictim so it can track which targets the current wave has struck; cleared when
    /// a wave starts, ends or is cancelled.
    /// </summary>
    private readonly HashSet<ZDOID> _waveVictims=new HashSet<ZDOID>();
    /// <summary>
    /// Spawned sounds and particles, destroyed early by ClearVisuals if they have not expired yet.
    /// </summary>
    private readonly List<GameObject> _effects=new List<GameObject>();
    private readonly RimehidePlates _plates=new RimehidePlates();
    /// <summary>
    /// -1 marks that nothing has been applied yet, so the next Refresh applies the tint even for
    /// stage 0.
    /// </summary>
    private int _shownStage=-1;
    private static Setting<bool> _shell, _slam;
    private static Setting<string> _density;
    private Character _slamTarget;
    private ItemDrop.ItemData _slamWeapon;
    private Vector3 _slamPoint,_slamDirection;
    /// <summary>
    /// _slamOwner is the ZDO owner when the warning began; the slam is abandoned if ownership
    /// moves. _seenWave is the wave start tick whose pulses this client is counting.
    /// </summary>
    private long _slamOwner,_seenWave;
    private double _slamDue;
    private double _waveStart;
    private float _wavePrevious;
    private int _wavePulses;
    /// <summary>
    /// _startingSlam is true only while TickSlam calls StartAttack, letting the Attack.Start
    /// postfix bind that one attack and SelectSlam recognise the re-entrant call.
    /// </summary>
    private bool _pendingSlam,_startingSlam,_attackStarted;
    private Attack _customAttack;
    private long _slamSequence;
    /// <summary>
    /// Registers both settings, installs the slam and shell patch sets separately so either can
    /// fail alone, and registers the teardown.
    /// </summary>
    internal static void Init(SettingsPage page) {
      _shell=page.Toggle("frost_shell","Frost shell",true,SettingPolicy.Dynamic,true);
      _shell.Changed+=RefreshLive;
      _slam=page.Toggle("jotun_slam","Jotun slam",true,SettingPolicy.Dynamic,true);
      _slam.Changed+=RefreshLive;
      _density=Settings.Find("creatures.effect_density") as Setting<string>;
      var harmony=new Harmony("miteren.cyribex.creatures.rimehide");
      // The install helper runs the patch action and, judging by the callbacks, can undo it and
      // report a message; its result gates every slam path through SlamEnabled.
      SlamAvailable=RimehideMoveRules.TryInstallShell(
        ()=>harmony.PatchAll(typeof(Patches)),()=>harmony.UnpatchSelf(),
        message=>MwLog.WarnOnce("creatures.rimehide.slam-patch","Jotun slam disabled: "+message));
      if(SlamAvailable){LedgerTrack.Patch(harmony,"Rimehide slam");}
      var shellHarmony=new Harmony("miteren.cyribex.creatures.rimehide.shell");
      ShellAvailable=RimehideMoveRules.TryInstallShell(
        ()=>shellHarmony.PatchAll(typeof(ShellPatches)),()=>shellHarmony.UnpatchSelf(),
        message=>MwLog.WarnOnce("creatures.rimehide.shell-patch","Frost shell disabled: "+message));
      if(ShellAvailable){LedgerTrack.Patch(shellHarmony,"Rimehide frost shell");}
      // Teardown. After it, _shell and _slam are null and Enabled and SlamEnabled read false on
      // every instance.
      Ledger.Add("Rimehide frost shell state",()=>{
        _shell.Changed-=RefreshLive; _shell=null;
        _slam.Changed-=RefreshLive; _slam=null;
        _density=null;
        // All live creatures cancel their slams before any of them clears visuals.
        foreach(var monster in Live){ if(monster!=null){ monster.CancelSlam(); } }
        foreach(var monster in Live){ if(monster!=null){ monster.ClearVisuals(); } }
        if(_breakTemplate!=null){Destroy(_breakTemplate);}
        _breakTemplate=null;
        _breakTemplateChecked=false;
        RimehidePlates.Reset();
        Broken.Clear(); Live.Clear(); Pending.Clear();
        ShellAvailable=false;
      });
    }
    private static bool ShellAvailable;
    private static bool SlamAvailable;
    private static GameObject _breakTemplate;
    private static bool _breakTemplateChecked;
    /// <summary>
    /// Shell visuals and hit handling need the patch installed, the setting on and the session
    /// allowed.
    /// </summary>
    private static bool Enabled=>ShellAvailable&&_shell!=null&&_shell.Value&&CreatureSession.Allowed;
    /// <summary>
    /// ZNet time in seconds, from DateTime ticks of 100 ns each.
    /// </summary>
    private static double Now=>ZNet.instance.GetTime().Ticks/1e7;
    private static void RefreshLive() {
      foreach(var monster in Live) { if(monster!=null) { monster.Refresh(); } }
    }
    private void Awake() { _character=GetComponent<Character>(); _signature=GetComponent<CreatureSignatureState>(); _ai=GetComponent<BaseAI>(); }
    /// <summary>
    /// Resetting the shown stage forces the next Refresh to reapply tint and plates.
    /// </summary>
    private void OnEnable() { Live.Add(this); _shownStage=-1; }
    /// <summary>
    /// Leaves no hold, bound attack, tint or spawned effect behind when the component is disabled.
    /// </summary>
    private void OnDisable() { Live.Remove(this); CancelSlam(); ClearVisuals(); _shownStage=-1; }
    private Character _character;
    private CreatureSignatureState _signature;
    private float _nextWarning;
    private long _seenWarning;
    private BaseAI _ai;
    private float _nextTick;
    private ZDO Data() {
      var view=_character!=null?_character.m_nview:null;
      if(view==null||!view.IsValid()) { return null; }
      var data=view.GetZDO();
      // Only the exact Rimehide prefab may execute this component.
      return data!=null&&data.GetPrefab()==PrefabHash?data:null;
    }
    /// <summary>
    /// Defaults when unset: stage -1, next strip at 0 s, calm since -1 s (-10000000 ticks).
    /// </summary>
    private static RimehideMoveRules.Shell Read(ZDO data) {
      return new RimehideMoveRules.Shell { Stage=data.GetInt(StageKey,-1),
        NextStrip=data.GetLong(StripKey,0L)/1e7,
        CalmSince=data.GetLong(CalmKey,-10000000L)/1e7 };
    }
    /// <summary>
    /// Each key is written only when its value differs, so unchanged state adds no ZDO writes.
    /// </summary>
    private static void Write(ZDO data,RimehideMoveRules.Shell state) {
      if(data.GetInt(StageKey,-1)!=state.Stage) { data.Set(StageKey,state.Stage); }
      // StoredTicks also receives the currently stored ticks, so the rules can decide whether a
      // seconds value needs to change it.
      long next=RimehideMoveRules.StoredTicks(state.NextStrip,data.GetLong(StripKey,0L));
      long calm=RimehideMoveRules.StoredTicks(state.CalmSince,data.GetLong(CalmKey,-10000000L));
      if(data.GetLong(StripKey,0L)!=next) { data.Set(StripKey,next); }
      if(data.GetLong(CalmKey,-10000000L)!=calm) { data.Set(CalmKey,calm); }
    }
    /// <summary>
    /// Owner-side step: reads the stored shell, advances it for elapsed time, alert state and
    /// taming, and writes it back. A missing AI counts as alerted.
    /// </summary>
    private RimehideMoveRules.Shell Advance(ZDO data) {
      var next=RimehideMoveRules.Advance(Read(data),Now,Enabled,_ai==null||_ai.IsAlerted(),
        _character.IsTamed()||data.GetBool(ZDOVars.s_tamed,false));
      Write(data,next);
      return next;
    }
    /// <summary>
    /// The slam runs every frame; the shell refreshes at most every 0.3 s.
    /// </summary>
    private void Update() {
      TickSlam();
      if(Time.time<_nextTick) { return; }
      _nextTick=Time.time+0.3f;
      Refresh();
    }
    /// <summary>
    /// Runs on every client. Only the owner advances the state; all clients render from the stored
    /// stage.
    /// </summary>
    private void Refresh() {
      var data=Data();
      if(data==null||ZNet.instance==null) { CancelSlam(); ClearVisuals(); _shownStage=-1; return; }
      // Advance even while settings are off so stale stage state releases the material.
      if(CreatureSession.Allowed&&_character.m_nview.IsOwner()&&!_character.IsDead()) { Advance(data); }
      if(!SlamEnabled||_character.IsTamed()||_character.IsDead()) { CancelSlam(); }
      // Stage 0 is shown while the shell is off, the creature is dead or it is tamed, locally or
      // in the ZDO; otherwise the stored stage is clamped. Missing stage reads 0 here, not -1.
      var stage=Enabled&&!_character.IsDead()&&!_character.IsTamed()&&
        !data.GetBool(ZDOVars.s_tamed,false)
        ?RimehideMoveRules.ClampStage(data.GetInt(StageKey,0)):0;
      Broken.Clear();
      _plates.Set(_character,stage,Broken);
      // Same stage as already shown: plates were updated, but no tint change or break burst is
      // needed.
      if(stage==_shownStage) { Broken.Clear(); return; }
      // Particles only when the stage drops while the shell is still active. Example: shown 2,
      // stored becomes 1, so particles play at the broken plate points. Turning the setting off
      // drops the stage to 0 silently.
      if(stage<_shownStage&&Enabled&&!_character.IsDead()&&!_character.IsTamed()
          &&!data.GetBool(ZDOVars.s_tamed,false)) {
        BreakVisual();
      }
      Broken.Clear();
      ApplyTint(stage);
      _shownStage=stage;
    }
    /// <summary>
    /// Reached from RPC_Damage through ShellAndPushback. Only the owner of a live creature with the
    /// shell enabled alters the hit.
    /// </summary>
    private void AcceptHit(HitData hit) {
      var data=Data();
      if(hit==null||!Enabled||data==null||ZNet.instance==null
          ||!_character.m_nview.IsOwner()||_character.IsDead()) { return; }
      // Advancing first applies any elapsed regrowth or decay before this hit is measured.
      var state=Advance(data);
      if(_character.IsTamed()||data.GetBool(ZDOVars.s_tamed,false)) { return; }
      // Blunt, slash and pierce are changed on the HitData object itself, so code that reads the
      // hit after this call sees the reduced values.
      RimehideMoveRules.ReducePhysical(state.Stage,ref hit.m_damage.m_blunt,
        ref hit.m_damage.m_slash,ref hit.m_damage.m_pierce);
      // Fire and lightning in the same hit may strip the shell unless ExcludeStrip rules the hit
      // out by burning type and tool tier.
      RimehideMoveRules.Strip(ref state,Now,
        hit.m_damage.m_fire,hit.m_damage.m_lightning,
        RimehideMoveRules.ExcludeStrip(hit.m_hitType==HitData.HitType.Burning,hit.m_toolTier));
      // -1 marks the creature as not calm after any accepted hit.
      state.CalmSince=-1;
      Write(data,state);
    }
    private static bool SlamEnabled=>SlamAvailable&&_slam!=null&&_slam.Value&&CreatureSession.Allowed;
    private bool HostileTarget(Character target) {
      return target!=null&&!target.IsDead()&&BaseAI.IsEnemy(_character,target);
    }
    /// <summary>
    /// Asks the rules whether the owner may still slam the AI's current target now.
    /// </summary>
    private bool CanSlam(ZDO data) {
      return data!=null&&ZNet.instance!=null&&RimehideMoveRules.SlamEligible(
        SlamEnabled,_character.m_nview.IsOwner(),!_character.IsDead(),
        _character.IsTamed()||data.GetBool(ZDOVars.s_tamed,false),
        HostileTarget(((_ai as MonsterAI)?.GetTargetCreature())),Now,0);
    }
    /// <summary>
    /// On success the signature frame overrides the slam point, direction, due time and sequence,
    /// so all clients use the announced values.
    /// </summary>
    private bool TryBeginSlamWarning() {
      var signature=_signature;
      CreatureSignatureFrame frame;
      if(signature==null||!signature.TryBegin(CreatureSignatureMove.JotunSlam,
          _slamPoint,_slamDirection,out frame)) { return false; }
      _slamSequence=frame.Sequence;
      _slamDue=frame.Due;
      _slamPoint=new Vector3(frame.X,frame.Y,frame.Z);
      _slamDirection=new Vector3(frame.DirectionX,0f,frame.DirectionZ);
      return true;
    }
    /// <summary>
    /// Consumes only the warning this slam announced, matched by sequence and move.
    /// </summary>
    private bool TryConsumeSlamWarning() {
      var signature=_signature;
      CreatureSignatureFrame frame;
      return signature!=null&&signature.TryConsume(_slamSequence,out frame)
        &&frame.Move==CreatureSignatureMove.JotunSlam;
    }
    /// <summary>
    /// Safe to call at any time: aborts the bound attack only if it is still current, releases the
    /// hold and clears the wave.
    /// </summary>
    private void CancelSlam() {
      if(_pendingSlam) { _signature?.Cancel(); }
      var humanoid=_character as Humanoid;
      if(_customAttack!=null&&humanoid!=null&&humanoid.m_currentAttack==_customAttack)
      { _customAttack.Abort(); humanoid.m_currentAttack=null; }
      Pending.End(_character);
      _pendingSlam=false;
      _attackStarted=false;
      _startingSlam=false;
      _slamTarget=null;
      _slamWeapon=null;
      _waveStart=0;
      _waveVictims.Clear();
    }
    /// <summary>
    /// Returns true to let the native StartAttack run and false to suppress it. The Warn branch
    /// suppresses the AI's attack and queues the slam for TickSlam.
    /// </summary>
    private bool SelectSlam(Humanoid humanoid,Character target,bool secondary) {
      var data=Data();
      bool ready=data!=null&&ZNet.instance!=null;
      double now=ready?Now:0;
      var choice=RimehideMoveRules.SlamSelect(_startingSlam,_pendingSlam,secondary,
        humanoid.GetCurrentWeapon()?.m_shared.m_name,ready&&SlamEnabled,
        CreatureSignatureState.Enabled,ready&&_character.m_nview.IsOwner(),
        !_character.IsDead(),_character.IsTamed()||(ready&&data.GetBool(ZDOVars.s_tamed,false)),
        HostileTarget(target)&&HostileTarget((_ai as MonsterAI)?.GetTargetCreature()),
        humanoid.InAttack()||humanoid.IsStaggering(),now,ready?data.GetLong(SlamNextKey,0)/1e7:0);
      if(choice==RimehideSlamChoice.Warn) {
        _slamPoint=transform.position;
        // Direction is flattened to the ground. If the target stands within about 0.03 m, the
        // creature's forward vector is used instead.
        _slamDirection=target.transform.position-_slamPoint; _slamDirection.y=0;
        if(_slamDirection.sqrMagnitude<0.001f) {
          _slamDirection=transform.forward;
        }
        _slamDirection.Normalize();
        bool announced=TryBeginSlamWarning();
        // The cooldown is written whether or not the warning was announced; SlamNext chooses the
        // delay for each case.
        data.Set(SlamNextKey,(long)(RimehideMoveRules.SlamNext(now,announced)*1e7));
        // If the rules fall back to a native attack after the warning, nothing is held or queued.
        if(RimehideMoveRules.SlamAfterWarning(announced)==RimehideSlamChoice.Native) { return true; }
        _slamOwner=data.GetOwner(); _slamTarget=target;
        _slamWeapon=humanoid.GetCurrentWeapon(); _pendingSlam=true;
        Pending.Begin(_character);
        _attackStarted=false;
        return false;
      }
      return choice==RimehideSlamChoice.Native;
    }
    /// <summary>
    /// Every frame: draws any published wave pulses, polls for warning sounds every 0.1 s, then on
    /// the owner runs the pending slam and the travelling wave.
    /// </summary>
    private void TickSlam() {
      var data=Data();
      if(data==null||ZNet.instance==null) { CancelSlam(); return; }
      ObserveWave(data);
      if(Time.time>=_nextWarning) {
        _nextWarning=Time.time+0.1f; ObserveWarning();
      }
      if(_pendingSlam||_waveStart>0) {
        // The slam is dropped if settings, life, taming or ownership change. While still pending
        // it is also dropped if the target changes or stops being hostile, the creature drifts
        // more than 0.5 m from the slam point, staggers, or warnings are disabled.
        if(!SlamEnabled||_character.IsDead()||_character.IsTamed()
            ||data.GetBool(ZDOVars.s_tamed,false)||data.GetOwner()!=_slamOwner
            ||(_pendingSlam&&(!HostileTarget(_slamTarget)
              ||(_ai as MonsterAI)?.GetTargetCreature()!=_slamTarget
              ||(_slamPoint-transform.position).sqrMagnitude>0.25f
              ||_character.IsStaggering()||!CreatureSignatureState.Enabled))) {
          CancelSlam(); return;
        }
      }
      if(_pendingSlam) {
        _ai.StopMoving();
        var humanoid=_character as Humanoid;
        // SlamDue also cancels if the equipped weapon is no longer the one stored at the warning.
        var step=RimehideMoveRules.SlamDue(_attackStarted,
          humanoid!=null&&humanoid.GetCurrentWeapon()==_slamWeapon,Now,_slamDue);
        if(step==RimehideSlamStep.Cancel) { CancelSlam(); return; }
        if(step==RimehideSlamStep.Start) {
          _attackStarted=true;
          // _startingSlam is cleared in finally, so a throwing StartAttack cannot leave it set for
          // a later attack.
          _startingSlam=true;
          transform.rotation=Quaternion.LookRotation(_slamDirection);
          try {
            if(!humanoid.StartAttack(_slamTarget,false)) { CancelSlam(); }
          } finally { _startingSlam=false; }
        }
      }
      if(_waveStart<=0) { return; }
      // Each tick damages only the ring between the previous front and the current one, so every
      // distance is checked within one band.
      var front=RimehideMoveRules.WaveFront(Now-_waveStart);
      DamageBand(false,_wavePrevious,front);
      _wavePrevious=front;
      // Once WaveDuration has passed, the wave stops and its victim set is cleared.
      if(Now-_waveStart>=RimehideMoveRules.WaveDuration) { _waveStart=0; _waveVictims.Clear(); }
    }
    /// <summary>
    /// Replaces the native trigger of the bound slam attack. It fires only when the owner's
    /// pending, started slam is still valid and due.
    /// </summary>
    private void SlamEvent(Attack attack) {
      var data=Data();
      if(data==null||ZNet.instance==null||attack!=_customAttack) { return; }
      bool pending=_pendingSlam&&_attackStarted;
      bool owner=data!=null&&data.GetOwner()==_slamOwner;
      bool safe=CanSlam(data)&&HostileTarget(_slamTarget)
        &&(_ai as MonsterAI)?.GetTargetCreature()==_slamTarget
        &&(_slamPoint-transform.position).sqrMagnitude<=0.25f
        &&!_character.IsStaggering();
      if(!RimehideMoveRules.SlamEvent(pending,owner,safe,Now,_slamDue)) { return; }
      // A warning that cannot be consumed cancels the slam, so no wave starts without its matching
      // warning.
      if(!TryConsumeSlamWarning()) { CancelSlam(); return; }
      Pending.End(_character);
      _pendingSlam=false;
      _waveVictims.Clear();
      _wavePrevious=0;
      _waveStart=Now;
      // Publishing point, direction and start tick lets every client's ObserveWave draw the
      // pulses.
      data.Set(WavePointKey,_slamPoint);
      data.Set(WaveDirectionKey,_slamDirection);
      data.Set(WaveStartKey,(long)(_waveStart*1e7));
      // The initial blunt hit covers the whole SlamRadius at once; later frost bands start from 0.
      DamageBand(true,0,RimehideMoveRules.SlamRadius);
    }
    private bool ClearWavePath(Vector3 point) {
      var offset=point-_slamPoint; offset.y=0;
      if(Mathf.Abs(point.y-_slamPoint.y)>RimehideMoveRules.WaveHeight(offset.magnitude)
          ||Physics.Linecast(_slamPoint+Vector3.up*0.5f,point+Vector3.up*0.5f,
          SolidMask,QueryTriggerInteraction.Ignore)) { return false; }
      // One sample per 0.5 m, endpoints included. For example, 3.2 m gives ceil(6.4)=7 steps and 8
      // samples; a zero distance still gives 2 samples.
      int steps=Mathf.Max(1,Mathf.CeilToInt(Vector3.Distance(_slamPoint,point)/0.5f));
      for(int i=0;i<=steps;i++) {
        var sample=Vector3.Lerp(_slamPoint,point,i/(float)steps);
        RaycastHit hit;
        // Each sample needs ground within 1.25 m of a point 0.5 m above it, a normal with y at
        // least 0.65 (slopes up to about 49 degrees) and ground within 0.6 m of the sample height.
        if(!Physics.Raycast(sample+Vector3.up*0.5f,Vector3.down,out hit,1.25f,
            SolidMask,QueryTriggerInteraction.Ignore)
            ||hit.normal.y<0.65f
            ||Mathf.Abs(hit.point.y-sample.y)>0.6f) { return false; }
      }
      return true;
    }
    /// <summary>
    /// With blunt set, it hits every hostile whose path is clear. Otherwise WaveVictim decides,
    /// given the victim set, band, alignment with the slam direction (1 at the centre) and the
    /// clear flag.
    /// </summary>
    private void DamageBand(bool blunt,float previous,float front) {
      foreach(var target in Character.GetAllCharacters()) {
        if(target==null||target==_character||!HostileTarget(target)
            ||target.m_nview==null||!target.m_nview.IsValid()) { continue; }
        var position=target.transform.position;
        var offset=position-_slamPoint; offset.y=0;
        float distance=offset.magnitude;
        // The band includes both edges, so a target exactly on the boundary between two ticks is
        // tested in both; WaveVictim gets the victim set for such cases.
        if(distance>front||distance<previous) { continue; }
        bool clear=ClearWavePath(position);
        if(blunt?clear:RimehideMoveRules.WaveVictim(_waveVictims,target.m_nview.GetZDO().m_uid,
            distance,previous,front,
            distance<0.001f?1f:Vector3.Dot(offset/distance,_slamDirection),true,clear)) {
          var hit=new HitData{m_point=target.GetCenterPoint(),m_dir=offset.normalized,
            m_dodgeable=true,m_blockable=true,m_hitType=HitData.HitType.EnemyHit};
          if(blunt) { hit.m_damage.m_blunt=RimehideMoveRules.SlamBlunt; }
          else { hit.m_damage.m_frost=RimehideMoveRules.WaveFrost; }
          hit.SetAttacker(_character);
          target.Damage(hit);
        }
      }
    }
    /// <summary>
    /// Runs on every client from the published wave keys, drawing at most three pulses per wave
    /// start.
    /// </summary>
    private void ObserveWave(ZDO data) {
      long start=data.GetLong(WaveStartKey,0);
      if(start!=_seenWave) { _seenWave=start; _wavePulses=0; }
      double age=Now-start/1e7;
      // Only the current wave may produce up to three visible wave pulses.
      if(start<=0||age<0||age>RimehideMoveRules.WaveDuration||_wavePulses>=3
          ||!SlamEnabled||_character.IsDead()||_character.IsTamed()) { return; }
      // Pulses fall at 0.2 s steps, capped at 2. If one frame sees age 0.05 and the next 0.45,
      // pulses 0 and 2 are drawn and pulse 1 is skipped.
      int pulse=Mathf.Min(2,(int)(age/0.2));
      if(pulse<_wavePulses) { return; }
      _wavePulses=pulse+1;
      // The pulse counter advances even when density hides the effect, so lowering density cannot
      // cause a burst of late pulses.
      if(_density!=null&&!MutationVisualRules.Shows(_density.Value)) { return; }
      var point=data.GetVec3(WavePointKey,transform.position);
      var direction=data.GetVec3(WaveDirectionKey,transform.forward);
      // The pulse is placed along the slam direction at the current front distance.
      IceVisual(point+direction*RimehideMoveRules.WaveFront(age));
    }
    /// <summary>
    /// Plays each new JotunSlam warning once, only if visible to this client and read within 0.25 s
    /// of its start. Headless clients skip it.
    /// </summary>
    private void ObserveWarning() {
      var signature=_signature;
      CreatureSignatureFrame frame;
      if(signature==null||!signature.TryRead(out frame)||
          frame.Move!=CreatureSignatureMove.JotunSlam||frame.Sequence<=_seenWarning) { return; }
      _seenWarning=frame.Sequence;
      var data=Data();
      if(!SlamEnabled||!CreatureSignatureRules.Visible(frame,data.GetOwner(),Now)
          ||Now-frame.Start>0.25||
          SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null||ZNetScene.instance==null) { return; }
      // The frost-staff start sound serves as the donor; no separate frost audio is bundled.
      var staff=ZNetScene.instance.GetPrefab("sfx_icestaff_start");
      var zsfx=staff!=null?staff.GetComponentInChildren<ZSFX>(true):null;
      var donor=zsfx!=null?zsfx.GetComponent<AudioSource>():null;
      int clips=zsfx!=null&&zsfx.m_audioClips!=null?zsfx.m_audioClips.Length:0;
      if(!RimehideMoveRules.SoundDonor(donor!=null,clips)) {
        MwLog.WarnOnce("creatures.rimehide.slam-sound","Jotun slam sound unavailable");
        return;
      }
      var clip=zsfx.m_audioClips[RimehideMoveRules.ClipIndex(clips,UnityEngine.Random.value)];
      if(clip==null) { return; }
      // Use a short-lived clip-scoped source instead of re-entering rate-limited ZSFX itself.
      var source=new GameObject("Rimehide slam sound"); source.transform.position=new Vector3(frame.X,frame.Y,frame.Z);
      var played=source.AddComponent<AudioSource>();
      played.playOnAwake=false;played.loop=false;played.clip=clip;
      played.outputAudioMixerGroup=donor.outputAudioMixerGroup;
      played.volume=UnityEngine.Random.Range(zsfx.m_minVol,zsfx.m_maxVol);
      played.pitch=UnityEngine.Random.Range(zsfx.m_minPitch,zsfx.m_maxPitch);
      played.spatialBlend=donor.spatialBlend;played.rolloffMode=donor.rolloffMode;
      played.minDistance=donor.minDistance;played.maxDistance=donor.maxDistance;
      played.spread=donor.spread;played.dopplerLevel=donor.dopplerLevel;played.priority=donor.priority;
      if(donor.rolloffMode==AudioRolloffMode.Custom) {
        played.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
          donor.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
      }
      played.Play();
      _effects.RemoveAll(effect=>effect==null);
      _effects.Add(source);
      Destroy(source,3.0f);
    }
    /// <summary>
    /// Patched into RPC_Damage in place of ApplyPushback, so pushback still happens before the
    /// shell handles the hit.
    /// </summary>
    private static void ShellAndPushback(Character character,HitData hit) {
      character.ApplyPushback(hit);
      character.GetComponent<RimehideMoves>()?.AcceptHit(hit);
    }
    private void ApplyTint(int stage) { EliteVisuals.SetShellStage(_character,stage); }
    private void RestoreTint() { EliteVisuals.SetShellStage(_character,0); }
    /// <summary>
    /// Resets the shown stage so a later Refresh reapplies tint and plates.
    /// </summary>
    private void ClearVisuals() {
      _shownStage=-1;
      RestoreTint();
      _plates.Clear();
      foreach(var effect in _effects) { if(effect!=null) { Destroy(effect); } }
      _effects.Clear();
    }
    /// <summary>
    /// Builds a single cached particle-only copy of the ice shard launch effect.
    /// </summary>
    private static GameObject BreakTemplate() {
      if(_breakTemplate!=null||_breakTemplateChecked) { return _breakTemplate; }
      var source=ZNetScene.instance!=null?ZNetScene.instance.GetPrefab("fx_iceshard_launch"):null;
      // Without a usable source, the checked flag stays false, so later calls try again; the
      // warning is logged once.
      if(source==null||source.GetComponentsInChildren<ParticleSystem>(true).Length==0) {
        MwLog.WarnOnce("creatures.rimehide.shell-effect","Frost shell break particles unavailable");
        return null;
      }
      // From here on a rejection keeps the flag true, so later calls return null without
      // rebuilding.
      _breakTemplateChecked=true;
      // An inactive holder keeps the copy asleep while everything but particles is stripped.
      var holder=new GameObject("Rimehide shell particles");
      // Children of an inactive parent are not awakened, so the copied components never run before
      // they are stripped.
      holder.SetActive(false);
      _breakTemplate=Instantiate(source,holder.transform,false);
      // Scripts go first, then every component other than transform, renderer, mesh filter and
      // particle system.
      foreach(var behaviour in _breakTemplate.GetComponentsInChildren<MonoBehaviour>(true)) {
        if(behaviour!=null) { DestroyImmediate(behaviour); }
      }
      foreach(var component in _breakTemplate.GetComponentsInChildren<Component>(true)) {
        if(component!=null&&!(component is Transform)&&!(component is Renderer)
            &&!(component is MeshFilter)&&!(component is ParticleSystem)) { DestroyImmediate(component); }
      }
      var names=new List<string>();
      bool unsafeParts=false;
      // Checks the result. Anything that could collide, simulate physics, network or deal damage
      // rejects the whole template.
      foreach(var component in _breakTemplate.GetComponentsInChildren<Component>(true)) {
        if(component==null) { continue; }
        names.Add(component.GetType().Name);
        if(component is MonoBehaviour||component is Collider||component is Rigidbody
            ||component is ZNetView||component is Projectile||component is Aoe) { unsafeParts=true; }
      }
      MwLog.Info("Frost shell particle components: "+string.Join(", ",names));
      if(unsafeParts) {
        MwLog.WarnOnce("creatures.rimehide.shell-effect-unsafe","Frost shell particles rejected: "+string.Join(", ",names));
        DestroyImmediate(holder);
        _breakTemplate=null;
        return null;
      }
      // The particles play once on demand and interact with nothing.
      foreach(var system in _breakTemplate.GetComponentsInChildren<ParticleSystem>(true)) {
        var main=system.main; main.loop=false; main.playOnAwake=false;
        var collision=system.collision; collision.enabled=false;
        var trigger=system.trigger; trigger.enabled=false;
      }
      // The template stays inactive and detached, and instances are activated by IceVisual. The
      // reset flag does not matter because the non-null template is returned first.
      _breakTemplate.SetActive(false);
      _breakTemplate.transform.SetParent(null,false);
      Destroy(holder);
      _breakTemplateChecked=false;
      return _breakTemplate;
    }
    private void BreakVisual() {
      // With no recorded plate points, a single burst plays at the creature's centre.
      if(Broken.Count==0) { IceVisual(_character.GetCenterPoint()); return; }
      foreach(var point in Broken) { IceVisual(point); }
    }
    /// <summary>
    /// Each burst is a copy of the template, played and destroyed after 1 s.
    /// </summary>
    private void IceVisual(Vector3 point) {
      if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null) { return; }
      var template=BreakTemplate();
      if(template==null) { return; }
      _effects.RemoveAll(effect=>effect==null);
      var instance=Instantiate(template,point,Quaternion.identity);
      instance.SetActive(true);
      foreach(var system in instance.GetComponentsInChildren<ParticleSystem>(true)) { system.Play(false); }
      _effects.Add(instance);
      Destroy(instance,1f);
    }
    [HarmonyPatch]
    private static class Patches {
      [HarmonyPatch(typeof(Humanoid),nameof(Humanoid.EquipBestWeapon))] [HarmonyPrefix]
      private static bool HoldWeapon(Humanoid __instance,bool __runOriginal=true) {
        if(!__runOriginal) { return false; }
        return !Pending.Holds(__instance);
      }
      [HarmonyPatch(typeof(Character),"SetMoveDir")] [HarmonyPrefix]
      private static void Move(Character __instance,ref Vector3 dir) {
        if(!Pending.Holds(__instance)) { return; }
        if(__instance.m_nview!=null&&__instance.m_nview.IsOwner()) { dir=Vector3.zero; }
      }
      [HarmonyPatch(typeof(Attack),nameof(Attack.Start))] [HarmonyPostfix]
      private static void Started(Attack __instance,Humanoid character,bool __result) {
        // Bind only the exact attack created by this RimehideMoves component.
        var monster=character.GetComponent<RimehideMoves>();
        if(__result&&monster!=null&&monster._startingSlam) { monster._customAttack=__instance; }
      }
      [HarmonyPatch(typeof(Humanoid),nameof(Humanoid.StartAttack))] [HarmonyPrefix]
      private static bool StartAttack(Humanoid __instance,Character target,bool secondaryAttack,
        ref bool __result,bool __runOriginal=true) {
        if(!__runOriginal) { return false; }
        var monster=__instance.GetComponent<RimehideMoves>();
        if(monster==null||monster.SelectSlam(__instance,target,secondaryAttack)) { return true; }
        __result=false; return false;
      }
      [HarmonyPatch(typeof(Attack),"OnAttackTrigger")] [HarmonyPrefix]
      private static bool AttackEvent(Attack __instance,Humanoid ___m_character,ItemDrop.ItemData ___m_weapon,bool __runOriginal=true) {
        if(!__runOriginal) { return false; }
        var character = ___m_character; var weapon=___m_weapon;
        var monster=character!=null?character.GetComponent<RimehideMoves>():null;
        if(monster==null||weapon?.m_shared.m_name!="Rimehide Slam") { return true; }
        if(monster._customAttack!=__instance) { return true; }
        monster.SlamEvent(__instance);
        return false;
      }
    }
    [HarmonyPatch]
    private static class ShellPatches {
      [HarmonyPatch(typeof(Character),"RPC_SetTamed")] [HarmonyPostfix]
      private static void Tamed(Character __instance) { __instance.GetComponent<RimehideMoves>()?.Refresh(); }
      [HarmonyPatch(typeof(Character),"RPC_Damage")] [HarmonyTranspiler]
      private static System.Collections.Generic.IEnumerable<CodeInstruction> Damage(
          System.Collections.Generic.IEnumerable<CodeInstruction> instructions) {
        return RimehideMoveRules.ReplacePostBlockCall(instructions,
          AccessTools.Method(typeof(Character),nameof(Character.ApplyPushback),new[]{typeof(HitData)}),
          AccessTools.Method(typeof(RimehideMoves),nameof(ShellAndPushback)));
      }
    }
  }
}

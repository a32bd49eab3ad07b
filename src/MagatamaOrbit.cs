/*
 * Three effects share the owner's scale from Sus.Scale. MagatamaOrbit circles beads around the
 * right hand, growing them in over most of the release time, and hides each bead when Release is
 * called with its index. YasakaField does nothing until Begin, then fires one detonation after
 * BloomAt and spawns bursts at a rate that falls to zero by the end of its life. MagatamaShot
 * sweeps a sphere along each physics step and explodes once, at the nearest valid hit or on
 * timeout. Its area damage runs only on the server, while the visuals play everywhere.
 */
using R2API; using RoR2; using System.Collections.Generic; using UnityEngine; using UnityEngine.Networking;
namespace MadaraMod {
public sealed class MagatamaOrbit : MonoBehaviour {
  /// <summary>
  /// gone marks beads already thrown, so LateUpdate stops placing them.
  /// </summary>
  CharacterBody b; GameObject[] beads; float born, release; bool[] gone;
  public static MagatamaOrbit Spawn(CharacterBody b,int n,float release){
    var a=new GameObject("MadaraMagatamaOrbit").AddComponent<MagatamaOrbit>();
    a.b=b;a.release=release;a.born=Time.time;a.beads=new GameObject[n];a.gone=new bool[n];
    float s=Sus.Scale(b);
    // The Lerp with t=0 yields 0.2, so beads start at 0.2*s, but LateUpdate overwrites localScale
    // every frame.
    for(int i=0;i<n;i++)a.beads[i]=SusanooFx.MagatamaModel(a.transform,Mathf.Lerp(0.2f,1.4f,0f)*s);
    return a;}
  /// <summary>
  /// Indices at or past the bead count are ignored, and released beads stay in the array but are
  /// hidden.
  /// </summary>
  public void Release(int i){if(i<beads.Length&&beads[i]){beads[i].SetActive(false);gone[i]=true;}}
  void LateUpdate(){
    // The orbit destroys itself once the body is gone, so it never outlives its owner.
    if(!b){Destroy(gameObject);return;}
    float t=Time.time-born;
    // grow
    float k=Mathf.Clamp01(t/Mathf.Max(0.1f,release*0.8f));
    float s=Sus.Scale(b);
    var at=Sus.Hand(b,"r hand");
    // fwd points from the camera back toward the viewer, and world forward is used when there is
    // no camera.
    var cam=Fx.Cam();var fwd=cam?-cam.transform.forward:Vector3.forward;
    // orbit plane relative to aiming
    var right=Vector3.Cross(fwd,Vector3.up).normalized;var upP=Vector3.Cross(fwd,right);
    for(int i=0;i<beads.Length;i++){
      if(gone[i]||!beads[i])continue;
      // Angle advances 9 rad/s and beads are spaced 2π/n apart, so three beads sit 120° apart; the
      // radius is 1.6*s*k.
      float a=t*9f+i*Mathf.PI*2f/beads.Length;
      beads[i].transform.position=at+(right*Mathf.Cos(a)+upP*Mathf.Sin(a))*1.6f*s*k;
      beads[i].transform.rotation=Quaternion.LookRotation(fwd,Vector3.up)*Quaternion.Euler(SusanooFx.Tilt,0,0)*Quaternion.Euler(0,0,-t*720f-i*120f);
      // Size rises from 0.25*s to s as k goes from 0 to 1.
      beads[i].transform.localScale=Vector3.one*1.0f*s*(0.25f+0.75f*k);
    }
  }
}

// Yasaka Magatama — a field on the ground (or in the air) that detonates after a short wind-up and then
// erupts in chakra tongues that thin out over its life.
public sealed class YasakaField : MonoBehaviour {
  public static float Life=1.2f;          // how long the field keeps erupting
  public static float TongueRate=40f;     // burst density inside
  public static float BloomAt=0.09f;      // bow wind-up before things begin to erupt
  /// <summary>
  /// born starts at -9, so with default Life and span the first Update finds t past life and
  /// disables the component until Begin runs.
  /// </summary>
  Vector3 at,gp,gn; float r,acc; bool ground,bloomed; float born=-9f,span=1f;
  // called right after casting; optional ground hit means it sits on the floor instead of spawning in the air
  // lifeScale stretches the field's lifetime and burst density
  public void Begin(Vector3 p,float radius,bool onGround,Vector3 groundPoint,Vector3 normal,float lifeScale=1f){at=p;r=radius;ground=onGround;gp=groundPoint;gn=normal;born=Time.time;acc=0;bloomed=false;span=lifeScale;enabled=true;}
  void Update(){
    float life=Life*span;
    // Disabling rather than destroying lets Begin reuse the same field.
    float t=Time.time-born; if(t>life){enabled=false;return;}
    // the detonation rides the bow wind-up — a beat of stillness before the bubble erupts in tongues
    if(!bloomed&&t>=BloomAt){bloomed=true;ChakraFx.Detonation(at+Vector3.up*r*0.35f,r*SusanooFx.MagaK*0.6f,1f);}
    // The rate falls linearly to zero at life's end; with span 1 that totals about 40*1.2/2 = 24
    // bursts.
    acc+=Time.deltaTime*TongueRate*span*(1f-t/life); // fewer the longer it's been up — the bubble fizzles out
    // side and up2 span the plane across n, and the right axis is used when n is nearly parallel
    // to forward.
    var n=ground?gn:Vector3.up; var side=Vector3.Cross(n,Vector3.forward); if(side.sqrMagnitude<0.01f)side=Vector3.Cross(n,Vector3.right); side.Normalize(); var up2=Vector3.Cross(n,side);
    while(acc>=1){acc-=1;var c=Random.insideUnitCircle*r*0.75f;var o=(ground?gp:at)+side*c.x+up2*c.y+n*0.15f;
      // burst height shrinks toward the rim and for fields with a radius under 4.5 m
      float h=Random.Range(1.1f,2f)*(1f-0.35f*c.magnitude/r)*Mathf.Min(1f,r/4.5f);
      ChakraFx.Tongue(o+n*h*0.45f,n*Random.Range(1.6f,2.8f),h*0.85f,h,Random.Range(0.45f,0.7f),new Color(0.5f,0.78f,1f,Random.Range(0.5f,0.75f)));
      // most eruptions flick a shard with them
      if(Random.value<0.9f)ChakraFx.Spark(o+n*Random.Range(0.3f,1.2f),n*Random.Range(3f,6f)+Random.insideUnitSphere,Random.Range(0.14f,0.24f),Random.Range(0.5f,0.9f));
    }
  }
}

// The Magatamas Susano'o throws. They fly straight until they hit something or time out, then burst
// in a blue blast that deals area damage.
public sealed class MagatamaShot : MonoBehaviour {
  /// <summary>
  /// Running totals across all shots, never reset here.
  /// </summary>
  public static int Fired, Exploded;

  CharacterBody owner; Vector3 vel; float born, life=1.9f; bool done;
  GameObject model;

  public static void Fire(CharacterBody owner, Vector3 origin, Vector3 dir, int i) {
    var go=new GameObject("MadaraMagatamaShot");
    go.transform.position=origin;
    var m=go.AddComponent<MagatamaShot>();
    // dir's length scales the speed as well as setting the heading.
    m.owner=owner; m.vel=dir*Tuning.MagatamaSpeed.Value; m.born=Time.time;
    float s=Sus.Scale(owner);
    m.model=SusanooFx.MagatamaModel(go.transform,1.45f*s);
    var tr=go.AddComponent<TrailRenderer>();
    tr.time=0.26f; tr.widthMultiplier=1.1f*s;
    tr.widthCurve=AnimationCurve.Linear(0f,1f,1f,0f);
    tr.material=SusanooFx.MagaTrail; tr.minVertexDistance=0.5f; tr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
    tr.startColor=new Color(0.5f,0.8f,1f,0.8f); tr.endColor=new Color(0.3f,0.5f,1f,0f);
    Fired++;
  }
  /// <summary>
  /// One buffer is shared by all shots, so at most 24 hits count per step.
  /// </summary>
  static readonly RaycastHit[] hits=new RaycastHit[24];

  void FixedUpdate() {
    if (done) return;
    float dt=Time.fixedDeltaTime; var from=transform.position; var step=vel*dt;
    float dist=step.magnitude;
    if (Time.time-born>life || !owner) { Explode(from); return; }
    // Sphere swept forward along the step — the body is large, so point overlaps miss passes it skims
    int n=Physics.SphereCastNonAlloc(from,0.9f*Sus.Scale(owner),step/Mathf.Max(1e-4f,dist),hits,dist,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
    float best=float.MaxValue; Vector3 at=default;
    for (int i=0;i<n;i++) { var h=hits[i]; if (!h.collider||h.distance>=best) continue;
      var hb=h.collider.GetComponent<HurtBox>();
      // Hurtboxes count only if Combat.Target accepts them, and other colliders count unless they
      // are triggers or part of the owner.
      if (hb) { if (!Combat.Target(hb,owner)) continue; }
      else if (h.collider.isTrigger||h.collider.transform.IsChildOf(owner.transform)) continue;
      best=h.distance;
      // Zero distance means the sphere already overlapped at the start, where the hit point isn't
      // usable, so the blast goes at the current position.
      at=h.distance<=0f?from:h.point;
    }
    if (best<float.MaxValue) { Explode(at); return; }
    transform.position=from+step;
  }
  // The Magatama stays face-camera and spins on its own axis instead of turning with its flight path.
  void LateUpdate() {
    if (!model) return;
    var fwd=vel.sqrMagnitude>1e-3f?vel.normalized:Vector3.forward;
    var cam=Fx.Cam();
    var face=cam?Quaternion.LookRotation(cam.transform.forward,cam.transform.up):Quaternion.LookRotation(fwd,Vector3.up);
    model.transform.rotation=face*Quaternion.Euler(SusanooFx.Tilt,0f,0f)*Quaternion.Euler(0f,0f,-(Time.time-born)*320f);
  }

  void Explode(Vector3 at) {
    // done halts FixedUpdate, so a shot explodes only once.
    done=true; Exploded++;
    // The blast plays even when nothing is hit; the trace reports what the damage did.
    float r=Tuning.MagatamaRadius.Value*(owner?Sus.Scale(owner):1f);
    SusanooFx.MagatamaBlast(at,r);
    if (owner) RoR2.Util.PlaySound("Play_Madara_Magatama_Blast",owner.gameObject);
    if (NetworkServer.active && owner) {
      Combat.Source="Magatama";
      int hit=Combat.BlastSpread(owner,at,r,
        Tuning.MagatamaDamage.Value,Tuning.MagatamaProc.Value,900f,DamageType.Generic,0.45f,"Magatama",DamageSource.Secondary);
      Combat.Trace?.Invoke("MAGATAMA_BLAST at="+at.ToString("F1")+" hits="+hit+" dist="+Vector3.Distance(at,owner.corePosition).ToString("0.0"));
    }
    if (model) model.SetActive(false);
    // The 0.3 s delay outlasts the 0.26 s trail so it can fade.
    Destroy(gameObject,0.3f);
  }
}
}

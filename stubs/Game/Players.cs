// Stand-in for the game: players, their slimes, movement and deaths; not the real game, a plain replacement that lets the mod run.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

public enum CauseOfDeath { Generic, Drowned, Exploded, MAP, MINE, ACID }

public enum ReviveStatus { none, willReviveOnDeath }

public class PlayerHandler
{
    static PlayerHandler instance;
    readonly List<Player> players = new List<Player>();

    public static PlayerHandler Get() => instance ??= new PlayerHandler();
    public List<Player> PlayerList() => players;

    public Player GetPlayer(int id)
    {
        foreach (Player p in players)
            if (p.Id == id) return p;
        return null;
    }
}

public class Player
{
    public int Id;
    public int Team;
    public bool IsLocalPlayer = true;
    public bool IsAlive;
    public Vec2 Position;
    public Fix Scale = Fix.One;
    public int playersAndClonesStillAlive;
    public ReviveStatus ExtraLife;
    internal SlimeController positionSetterLastFrame;
    internal SlimeController positionSetterThisFrame;

    // Input a host or test sets; the jump press lasts one simulation tick.
    public Vec2 MoveInput;
    public bool JumpPressed;

    public Vec2 InputVector() => MoveInput;
    public bool jumpButton_PressedThisFrame() => JumpPressed;
}

public class PlayerInfo
{
    public int playerId;
}

public class PlayerBody : MonoUpdatable
{
    public FixTransform fixtrans;
    public Vec2 selfImposedVelocity;
    public Vec2 externalVelocity;

    public Vec2 position
    {
        get => fixtrans.position;
        set => fixtrans.position = value;
    }
}

public class PlayerPhysics : MonoUpdatable
{
    public Fix gravity_modifier = Fix.One;
    public Fix gravity_maxFallSpeed = (Fix)(-40L);
    public Fix gravity_accel = (Fix)(-60L);
    public Fix Speed = (Fix)14L;
    public Fix jumpStrength = (Fix)26L;
    public Fix groundedSpeed;
    public Fix radius = (Fix)0.5;
    private PlayerBody body;
    StickyRoundedRectangle ground;
    Vec2 groundOffset;

    internal void Setup(PlayerBody b) => body = b;

    public PlayerBody GetPlayerBody() => body;
    public bool IsGrounded() => ground != null && !ground.IsDestroyed;
    public StickyRoundedRectangle getAttachedGround() => IsGrounded() ? ground : null;

    public void AttachToGround(StickyRoundedRectangle srr, Vec2 position)
    {
        ground = srr;
        groundOffset = position - srr.GetComponent<FixTransform>().position;
        body.position = position;
        body.selfImposedVelocity = Vec2.zero;
        body.externalVelocity = Vec2.zero;
    }

    public void UnGround(bool keepSpeed, bool jumped)
    {
        if (ground == null) return;
        ground = null;
        body.selfImposedVelocity = keepSpeed ? new Vec2(groundedSpeed, body.selfImposedVelocity.y) : Vec2.zero;
        groundedSpeed = Fix.Zero;
    }

    public void AddGravityFactor(Fix simDeltaTime)
    {
        Vec2 v = body.selfImposedVelocity;
        v.y = Fix.Max(v.y + gravity_accel * gravity_modifier * simDeltaTime, gravity_maxFallSpeed);
        body.selfImposedVelocity = v;
    }

    public void Move(Vec2 inputVector, bool jump, Fix simDeltaTime)
    {
        if (IsGrounded())
        {
            groundedSpeed = inputVector.x * Speed;
            // The step along the platform stops where the player would touch another platform.
            Vec2 dir = groundedSpeed < Fix.Zero ? -Vec2.right : Vec2.right;
            groundOffset = groundOffset + dir * ground.maxMovementAllowed(body.position, dir, Fix.Abs(groundedSpeed * simDeltaTime), radius);
            Vec2 at = ground.GetComponent<FixTransform>().position + groundOffset;
            body.position = at;
            if (jump)
            {
                UnGround(true, true);
                body.selfImposedVelocity = new Vec2(body.selfImposedVelocity.x, jumpStrength);
            }
            else if (!GroundBelow(at, radius + (Fix)0.2, out _, out _))
                UnGround(true, false);
            return;
        }
        AddGravityFactor(simDeltaTime);
        Vec2 vel = body.selfImposedVelocity + body.externalVelocity;
        vel.x = vel.x + (inputVector.x * Speed - vel.x) * (Fix)0.1;
        body.selfImposedVelocity = new Vec2(vel.x - body.externalVelocity.x, body.selfImposedVelocity.y);
        body.externalVelocity = body.externalVelocity * (Fix)0.95;
        Vec2 step = vel * simDeltaTime;
        Vec2 pos = body.position;
        if (vel.y <= Fix.Zero && GroundBelow(pos, radius - step.y, out StickyRoundedRectangle srr, out Fix top))
            AttachToGround(srr, new Vec2(pos.x + step.x, top + radius));
        else
            body.position = pos + step;
    }

    bool GroundBelow(Vec2 pos, Fix reach, out StickyRoundedRectangle srr, out Fix top)
    {
        srr = null;
        top = Fix.Zero;
        RaycastInformation hit = DetPhysics.Get().RaycastToClosest(pos, new Vec2(Fix.Zero, -Fix.One), reach, (LayerMask)(1 << LayerMask.NameToLayer("wall")));
        if (!hit || hit.pp.fixTrans == null) return false;
        srr = hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
        top = pos.y - hit.nearDist;
        return srr != null;
    }
}

public class PlayerCollision : MonoUpdatable
{
    public bool IsInvulnerable;
    internal SlimeController slime;

    public void killPlayer(int idOfKiller, bool spawnEffect, bool spawnRemains, CauseOfDeath cod)
    {
        Player p = PlayerHandler.Get().GetPlayer(slime.playerNumber);
        if (p == null || !p.IsAlive) return;
        if (p.ExtraLife == ReviveStatus.willReviveOnDeath)
        {
            p.ExtraLife = ReviveStatus.none;
            slime.body.position = slime.body.position + new Vec2(Fix.Zero, (Fix)20L);
            return;
        }
        p.IsAlive = false;
        p.playersAndClonesStillAlive = 0;
        if (spawnEffect) AudioManager.Get()?.Play("explosion");
        Updater.DestroyFix(slime.gameObject);
    }
}

public class SlimeController : MonoUpdatable
{
    public int playerNumber;
    public PlayerBody body;
    public PlayerPhysics playerPhysics;
    private List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    private DynamicAbilityPickup abilityPickupPrefab;
    PlayerCollision collision;

    public static SlimeController Spawn(Player player, Vec2 at)
    {
        var go = new GameObject("Player" + player.Id) { layer = LayerMask.NameToLayer("Player") };
        var ft = go.AddComponent<FixTransform>();
        ft.position = at;
        var s = go.AddComponent<SlimeController>();
        s.playerNumber = player.Id;
        s.body = go.AddComponent<PlayerBody>();
        s.body.fixtrans = ft;
        s.playerPhysics = go.AddComponent<PlayerPhysics>();
        s.playerPhysics.Setup(s.body);
        s.collision = go.AddComponent<PlayerCollision>();
        s.collision.slime = s;
        go.AddComponent<DestroyIfOutsideSceneBounds>();
        s.abilityPickupPrefab = GameHost.AbilityPickup;
        go.AddComponent<SpriteRenderer>().sortingLayerName = "Player";
        player.IsAlive = true;
        player.playersAndClonesStillAlive = 1;
        player.Position = at;
        player.positionSetterThisFrame = s;
        return s;
    }

    public PlayerCollision GetPlayerCollision() => collision;
    // None while the slime is hidden in an ability form (the forms here carry no collision).
    public PlayerCollision GetActivePlayerCollision() => gameObject.activeInHierarchy ? collision : null;

    public T AddAbility<T>() where T : AbilityMonoBehaviour
    {
        var go = new GameObject(typeof(T).Name);
        go.AddComponent<FixTransform>().position = body.position;
        T ab = go.AddComponent<T>();
        ab.SetOwner(this, PlayerHandler.Get().GetPlayer(playerNumber));
        abilities.Add(ab);
        return ab;
    }

    public void ApplyRagDoll(Fix duration, Vec2 velocity, bool unground, bool resetVelocity)
    {
        if (unground) playerPhysics.UnGround(false, false);
        if (resetVelocity) body.selfImposedVelocity = Vec2.zero;
        body.externalVelocity = body.externalVelocity + velocity;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        Player p = PlayerHandler.Get().GetPlayer(playerNumber);
        if (p == null || !p.IsAlive) return;
        playerPhysics.Move(p.InputVector(), p.jumpButton_PressedThisFrame(), simDeltaTime);
        p.Position = body.position;
        p.positionSetterLastFrame = p.positionSetterThisFrame;
        p.positionSetterThisFrame = this;
    }
}

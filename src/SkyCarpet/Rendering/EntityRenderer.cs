/*
 * Draws the mission's objects: pickups, enemies, the nymph and the sorceress, portals, objective
 * beacons, blasts, impacts and city lights. Every mesh is built by the constructor and uploaded to
 * its own vertex buffer. Solid models go through DrawSolids using the caller's WorldShader; each
 * model is tinted by setting Emissive and then reset to zero. With castersOnly set, DrawSolids
 * keeps only the creatures and the nymph's body. DrawGlows switches the device to additive,
 * depth-read, no-cull state and draws with two effects: `glow` is unlit and `veil` is lit and
 * translucent. It restores opaque blending and default depth at the end.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>Lantern gems, thieves, and beacons, built once from the shared low-poly builder.</summary>
sealed class EntityRenderer : IDisposable {
	readonly GraphicsDevice device;
	/// <summary>
	/// Unlit, vertex-colored effect for everything DrawGlows adds. Its DiffuseColor multiplies each
	/// vertex color, so callers set it per draw to pick the tint and brightness.
	/// </summary>
	readonly BasicEffect glow;
	readonly VertexBuffer ruby, emerald, lamp, thief, vultureBody, vultureWing;
	readonly VertexBuffer beacon, ring, caster;
	readonly VertexBuffer brute, gullBody, gullWing;
	/// <summary>
	/// The night versions of the nymph figure, its wing membranes and its wing veins. The "Dawn"
	/// fields further down are the same shapes built with the dawn palette.
	/// </summary>
	readonly VertexBuffer nymph, wingUpper, wingLower, veinUpper, veinLower, darkOrb, spark;
	readonly VertexBuffer portalRim, portalDisc, portalDiscDark, portalSwirl;
	readonly VertexBuffer flame, fugitive, casket;
	readonly VertexBuffer nymphDawn, wingUpperDawn, wingLowerDawn, veinUpperDawn, veinLowerDawn;
	/// <summary>
	/// Lit, translucent effect for wings and the shield. The Atmosphere setter keeps its ambient
	/// and sun in step with the scene.
	/// </summary>
	readonly BasicEffect veil;

	/// <summary>
	/// A beacon farther than BeaconMaxDistance (measured flat) is drawn closer and smaller.
	/// BeaconHeight is the height of the shaft once the unit-tall mesh is scaled.
	/// </summary>
	const float BeaconMaxDistance = 1400f, BeaconHeight = 420f;

	/// <summary>
	/// Beacon tints by objective kind, each already dimmed to three quarters. The pulse in
	/// DrawGlows multiplies them further.
	/// </summary>
	static readonly Vector3 PickupBeacon = new Vector3(1f, .78f, .35f) * .75f;
	static readonly Vector3 DeliverBeacon = new Vector3(.35f, .95f, .85f) * .75f;
	static readonly Vector3 DefendBeacon = new Vector3(1f, .35f, .3f) * .75f;

	// Glows add their light onto whatever they lie on, deep in fog or not.
	static readonly BlendState GlowBlend = new() {
		ColorSourceBlend = Blend.SourceAlpha, ColorDestinationBlend = Blend.One,
		AlphaSourceBlend = Blend.Zero, AlphaDestinationBlend = Blend.One,
		ColorWriteChannels = ColorWriteChannels.Red | ColorWriteChannels.Green | ColorWriteChannels.Blue
	};

	/// <summary>
	/// Places the casket on a thief's back in the thief's model space, scaled up 1.3 and raised 1
	/// unit. It is then multiplied by the sway and pose, so the casket moves with the body.
	/// </summary>
	static readonly Matrix StolenCasket =
		Matrix.CreateScale(1.3f) * Matrix.CreateTranslation(0f, 1f, -.55f);

	/// <summary>
	/// Blue-cyan tint shared by the nymph's orb, trail, motes and shield sparks, and by the portals
	/// she is spared.
	/// </summary>
	static readonly Vector3 Nightshade = new(.35f, .82f, .95f);
	/// <summary>
	/// Write-only. It only feeds `veil`, because glows are unlit. The sun direction is negated
	/// since BasicEffect wants the direction the light travels, not the direction toward the sun.
	/// </summary>
	public Atmosphere Atmosphere {
		set {
			veil.AmbientLightColor = value.Ambient;
			veil.DirectionalLight0.Direction = -value.SunDirection;
			veil.DirectionalLight0.DiffuseColor = value.SunColor;
		}
	}
	/// <summary>
	/// Offset of the spinning jewel in the fugitive's unscaled model space. It is applied before
	/// FugitiveScale, so the jewel lands at 1.5 times this offset.
	/// </summary>
	static readonly Vector3 FugitiveJewel = new(.5f, 2.25f, .05f);
	const float FugitiveScale = 1.5f;

	// The blast itself is the one bright thing in the sky; it throws no light
	// onto the mesh it crosses, so it glows instead of shading.
	const float BlastFlicker = 24f;
	/// <summary>
	/// Bolt core and halo colors. Blasts scales both by each bolt's fade and dims the halo further,
	/// because the two overlap additively.
	/// </summary>
	static readonly Vector3 BoltCore = new(.78f, .9f, 1f);
	static readonly Vector3 BoltHalo = new(.22f, .28f, .8f);
	/// <summary>
	/// Longest bolt tail in world units. A new bolt's tail grows at 60 units a second from 1.5
	/// until it reaches this.
	/// </summary>
	const float BlastTail = 9f;

	/// <summary>
	/// Ordinary alpha blending on color, used for wing veils and the shield. Destination alpha is
	/// kept, as in GlowBlend.
	/// </summary>
	static readonly BlendState VeilBlend = new() {
		ColorSourceBlend = Blend.SourceAlpha, ColorDestinationBlend = Blend.InverseSourceAlpha,
		AlphaSourceBlend = Blend.Zero, AlphaDestinationBlend = Blend.One,
		ColorWriteChannels = ColorWriteChannels.Red | ColorWriteChannels.Green | ColorWriteChannels.Blue
	};

	/// <summary>
	/// LaunchArcSeconds is how long the arc from the palm is drawn after each throw. WingScale
	/// enlarges every wing mesh about its root.
	/// </summary>
	const float LaunchArcSeconds = .12f, WingScale = 1.35f;
	static readonly Vector3 Dawnlight = new(1f, .82f, .45f);
	const float SorceressScale = 2.4f;
	/// <summary>
	/// Radius of the shield sphere around the sorceress, and its peak opacity before the pulse.
	/// </summary>
	const float ShieldRadius = 5.5f, ShieldOpacity = .4f;
	static readonly Vector3 HexViolet = new(.55f, .18f, .8f);
	/// <summary>
	/// Spark colors for impacts, cycled by spark index: glass shards by default, embers when the
	/// guarded thing is a flame.
	/// </summary>
	static readonly Vector3[] GlassShards = [new Vector3(.25f, .4f, 1f), new(1f, .25f, .25f), new(1f, .8f, .25f), new(.6f, .3f, .9f)];
	static readonly Vector3[] Embers = [new Vector3(1f, .55f, .15f), new(.9f, .3f, .1f), new(.35f, .33f, .32f)];

	/// <summary>
	/// Every mesh must be uploaded here, before any draw call, because the draw methods only bind
	/// buffers that already exist.
	/// </summary>
	public EntityRenderer(GraphicsDevice device) {
		this.device = device;
		glow = new BasicEffect(device) {
			VertexColorEnabled = true, LightingEnabled = false, FogEnabled = false
		};
		ruby = Upload(Gem(new Color(235, 50, 70)));
		emerald = Upload(Gem(new Color(40, 210, 120)));
		lamp = Upload(Lamp());
		thief = Upload(Thief());
		fugitive = Upload(Fugitive());
		casket = CasketModel.Upload(device);
		vultureBody = Upload(VultureBody());
		brute = Upload(Brute());
		gullBody = Upload(GullBody());
		gullWing = Upload(GullWing());
		vultureWing = Upload(VultureWing());
		beacon = Upload(Beacon());
		ring = Upload(Ring());
		caster = Upload(PlayerCaster());
		nymph = Upload(NymphModel.Figure(NymphModel.Night));
		wingUpper = Upload(NymphModel.WingMembrane(true, NymphModel.Night));
		wingLower = Upload(NymphModel.WingMembrane(false, NymphModel.Night));
		veinUpper = Upload(NymphModel.WingVeins(true, NymphModel.Night));
		veinLower = Upload(NymphModel.WingVeins(false, NymphModel.Night));
		nymphDawn = Upload(NymphModel.Figure(NymphModel.Dawn));
		wingUpperDawn = Upload(NymphModel.WingMembrane(true, NymphModel.Dawn));
		wingLowerDawn = Upload(NymphModel.WingMembrane(false, NymphModel.Dawn));
		veinUpperDawn = Upload(NymphModel.WingVeins(true, NymphModel.Dawn));
		veinLowerDawn = Upload(NymphModel.WingVeins(false, NymphModel.Dawn));
		veil = new BasicEffect(device) {
			VertexColorEnabled = true, LightingEnabled = true, FogEnabled = false
		};
		veil.DirectionalLight0.Enabled = true;
		veil.DirectionalLight0.SpecularColor = Vector3.Zero;
		// Must come after `veil` is created on the lines above, since the setter writes into it.
		// This starts the renderer in daylight until the owner assigns another atmosphere.
		Atmosphere = Atmosphere.Day;
		darkOrb = Upload(NymphModel.Orb(new Color(16, 22, 18)));
		flame = Upload(NymphModel.Orb(new Color(255, 176, 70)));
		spark = Upload(NymphModel.Spark());
		portalRim = Upload(NymphModel.PortalRim());
		portalDisc = Upload(NymphModel.PortalDisc(false));
		portalDiscDark = Upload(NymphModel.PortalDisc(true));
		portalSwirl = Upload(NymphModel.PortalSwirl());
	}

	/// <summary>
	/// castersOnly skips pickups, hexes, the flame and portals, leaving the creatures and the
	/// nymph's body. Order doesn't matter within this pass because every model resets Emissive
	/// after itself.
	/// </summary>
	public void DrawSolids(WorldShader world, MissionSession session, float time,
			bool castersOnly = false) {
		if (!castersOnly) DrawPickups(world, session, time);
		DrawCreatures(world, session);
		if (!castersOnly) DrawHexes(world, session, time);
		DrawNymph(world, session, castersOnly);
		if (!castersOnly) DrawFlame(world, session, time);
		// An empty collection stands in for the portals when castersOnly is set, so the loop body
		// runs only for the full pass.
		foreach (Portal portal in castersOnly ? [] : session.Portals) {
			bool spared = IsHers(portal);
			// Scale comes from how far the portal has opened, so a shut portal collapses to a
			// point at its position.
			Matrix place = Matrix.CreateScale(PortalSize(portal))
				* Matrix.CreateRotationY(portal.Yaw) * Matrix.CreateTranslation(portal.Position);
			// A portal the nymph is spared gets a soft nightshade rim and a dark red disc; any
			// other portal gets a gold rim and a violet disc.
			world.Emissive = spared ? Nightshade * .5f : new Vector3(.9f, .75f, .4f);
			Model(world, portalRim, place);
			world.Emissive = spared
				? new Vector3(.1f, .01f, .03f) : new Vector3(.14f, .08f, .3f);
			Model(world, spared ? portalDiscDark : portalDisc, place);
			world.Emissive = Vector3.Zero;
		}
	}

	/// <summary>
	/// Draws the candle in one of two places: at the kept site once objectives are done, or carried
	/// in front of the player while carrying. Nothing is drawn after a failure or when the defense
	/// plan has no flame.
	/// </summary>
	void DrawFlame(WorldShader world, MissionSession session, float time) {
		DefensePlan defense = session.Definition.Defense;
		if (defense?.Flame is not { } local || session.State == MissionState.Failed) return;
		// The keep, when it stands: her candle answering the candle saved.
		if (session.ObjectivesDone) {
			// Site is a 2D point whose Y maps to world Z. The flame's local offset is added on top
			// of the terrain height at the site.
			Vector3 at = new(defense.Site.X + local.X,
				session.World.Height(defense.Site.X, defense.Site.Y) + local.Y,
				defense.Site.Y + local.Z);
			// Size tracks guard health: 0 gives 0.35, 100 gives 1.2, and 50 gives 0.775.
			Flame(world, at, MathHelper.Lerp(.35f, 1.2f,
				session.GuardHealth / 100f), time);
		} else if (session.Carrying) {
			Player player = session.Flight.Player;
			// The carried candle is tiny and sits 2.25 ahead of the player and 0.42 up.
			Flame(world, player.Position + player.Forward * 2.25f
				+ Vector3.Up * .42f, .06f, time);
		}
	}

	/// <summary>A candle that is seen, not lamp-lit: ember walls and white core.</summary>
	void Flame(WorldShader world, Vector3 at, float size, float time) {
		// Two flickers over the fixed build, so the blade dances
		// on one cheap nonuniform scale a frame.
		float f = size * (1f + .1f * MathF.Sin(time * 13f) + .05f * MathF.Sin(time * 29f));
		// Drawn as two stretched orbs. The outer ember shell is 1.7 times as tall as it is wide;
		// the smaller inner core uses an over-one emissive so it reads white-hot. Each is lifted
		// by its own scaled offset so both grow from the same base point.
		world.Emissive = new Vector3(.95f, .5f, .12f);
		Model(world, flame, Matrix.CreateScale(.9f * f, 1.7f * f, .9f * f)
			* Matrix.CreateTranslation(at + Vector3.Up * .8f * f));
		world.Emissive = new Vector3(1.1f, .95f, .5f);
		Model(world, flame, Matrix.CreateScale(.5f * f, .9f * f, .5f * f)
			* Matrix.CreateTranslation(at + Vector3.Up * .6f * f));
		world.Emissive = Vector3.Zero;
	}

	/// <summary>
	/// SmoothStep eases the opening, so Open 0.5 gives 3 units and Open 1 gives the full 6.
	/// </summary>
	static float PortalSize(Portal portal) => 6f * MathHelper.SmoothStep(0f, 1f, portal.Open);

	static bool IsHers(Portal portal) => portal.Ending == Ending.GaveAway;

	/// <summary>
	/// The nymph's placement, shared by her body, wings, motes and orb so they all bob together: up
	/// to 0.12 above and below her position.
	/// </summary>
	static Matrix NymphPlace(Nymph n) =>
		Matrix.CreateRotationY(n.Yaw)
		* Matrix.CreateTranslation(n.Position + Vector3.Up * MathF.Sin(n.Anim * 1.3f) * .12f);

	void DrawNymph(WorldShader world, MissionSession session, bool castersOnly) {
		Nymph? mine = session.Nymph;
		// Null or Gone means there is nothing to draw. Below a Form of 0.02 the body is skipped
		// but the orb still shows.
		if (mine is null || mine.Phase == NymphPhase.Gone) return;
		Matrix place = NymphPlace(mine);
		if (mine.Form > .02f) Model(world, nymph, FormScale(mine) * place);
		// The shadow pass stops here, so only the body casts; the orb and trail are light effects.
		if (castersOnly) return;
		// World position of her chest. The orb and the trail both hang from it.
		Vector3 at = Vector3.Transform(new Vector3(0f, NymphModel.ChestHeight, 0f), place);
		// The core of her: a nightshade orb that lightens into her as she comes.
		float orb = (1f - mine.Form) * .75f;
		if (orb > .02f) {
			world.Emissive = Nightshade * .35f;
			Model(world, darkOrb, Matrix.CreateScale(orb
				* (1f + .08f * MathF.Sin(mine.Anim * 17f)))
				* Matrix.CreateTranslation(at));
		}
		// A dissolve trail thins behind the climbing body as it lifts away.
		if (mine.Phase is NymphPhase.Arriving or NymphPhase.Leaving) {
			// While arriving, the trail points back toward where she came from; while leaving, it
			// points straight down.
			Vector3 trailing = mine.Phase == NymphPhase.Arriving
				? Vector3.Normalize(mine.From - mine.Spot) : -Vector3.Up;
			// Twelve orbs spaced 2.2 apart. Size and glow both fall with `tail`, from 12/13 at the
			// first orb to 1/13 at the last.
			for (int i = 1; i <= 12; i++) {
				float tail = 1f - i / 13f;
				world.Emissive = Nightshade * .12f * tail;
				Model(world, darkOrb, Matrix.CreateScale(.5f * tail)
					* Matrix.CreateTranslation(at + trailing * i * 2.2f));
			}
		}
		world.Emissive = Vector3.Zero;
	}

	/// <summary>The candle folded down, the bow folded in, as the light takes her.</summary>
	static Matrix FormScale(Nymph mine) =>
		Matrix.CreateTranslation(0f, -NymphModel.ChestHeight, 0f) * Matrix.CreateScale(mine.Form)
		* Matrix.CreateTranslation(0f, NymphModel.ChestHeight, 0f);

	void DrawPickups(WorldShader world, MissionSession session, float time) {
		for (int i = 0; i < session.Pickups.Count; i++) {
			Pickup pickup = session.Pickups[i];
			if (pickup.Taken) continue;
			// Each pickup bobs 0.4 up and down. Its index offsets the phase so neighbours don't
			// move in step.
			Vector3 at = pickup.Position + Vector3.Up * MathF.Sin(time * 2f + i) * .4f;
			if (pickup.Kind == PickupKind.Gem) {
				world.Emissive = new Vector3(.35f, .35f, .35f);
				// Color alternates by list index, and taken pickups keep their slot, so a gem
				// never changes color when another is collected.
				Model(world, i % 2 == 0 ? ruby : emerald,
					Matrix.CreateScale(1.3f) * Matrix.CreateRotationY(time * 1.6f + i)
					* Matrix.CreateTranslation(at));
			} else {
				// Lamps pulse their emissive between 0.06 and 0.18, four radians a second.
				world.Emissive = new Vector3(.12f + .06f * MathF.Sin(time * 4f));
				Model(world, lamp, Matrix.CreateScale(1.8f) * Matrix.CreateRotationY(time * .8f)
					* Matrix.CreateTranslation(at));
			}
		}
		world.Emissive = Vector3.Zero;
	}

	void DrawCreatures(WorldShader world, MissionSession session) {
		foreach (Enemy enemy in session.Enemies) {
			// A knocked enemy tumbles about X and Z before its yaw is applied. Any other state
			// just faces its yaw at its position.
			Matrix pose = (enemy.State == EnemyState.Knocked
				? Matrix.CreateRotationX(enemy.Anim * 5f) * Matrix.CreateRotationZ(enemy.Anim * 3f)
				: Matrix.Identity) * Matrix.CreateRotationY(enemy.Yaw)
				* Matrix.CreateTranslation(enemy.Position);
			if (enemy.Kind == EnemyKind.Fugitive) {
				DrawFugitive(world, enemy, pose);
				continue;
			}
			// The sorceress builds her own placement, so the pose computed above is not used for
			// her.
			if (enemy.Kind == EnemyKind.Sorceress) {
				DrawSorceress(world, session, enemy);
				continue;
			}
			// Thieves and brutes share the sway. A roll of up to 0.08 radians is applied in model
			// space before the pose.
			if (enemy.Kind is EnemyKind.Thief or EnemyKind.Brute) {
				// A stride roll so the steel swaggers between its two strides.
				Matrix sway = Matrix.CreateRotationZ(MathF.Sin(enemy.Anim * 1.7f) * .08f);
				Model(world, enemy.Kind == EnemyKind.Brute ? brute : thief, sway * pose);
				// What it carries is drawn, so taking the casket shows on it.
				if (enemy.HasCargo) Model(world, casket, StolenCasket * sway * pose);
				continue;
			}
			bool gull = enemy.Kind == EnemyKind.Gull;
			// The wing angle: a fixed fold while diving, a fast wide flutter while knocked, and
			// otherwise a steady beat. Gulls beat faster and deeper than vultures.
			float flap = enemy.State switch {
				EnemyState.Dive => -.35f,
				EnemyState.Knocked => MathF.Sin(enemy.Anim * 14f) * .9f,
				_ => gull ? MathF.Sin(enemy.Anim * 6f) * .45f + .1f : MathF.Sin(enemy.Anim * 2.2f) * .25f + .1f
			};
			Matrix body = Matrix.CreateScale(gull ? 1.1f : 1.4f) * pose;
			Model(world, gull ? gullBody : vultureBody, body);
			// The wing rotates about its own root, then shifts 0.25 out from the body's center, so
			// the flap pivots at the shoulder.
			Matrix wing = Matrix.CreateRotationZ(flap)
				* Matrix.CreateTranslation(.25f, .1f, 0f);
			Model(world, gull ? gullWing : vultureWing, wing * body);
			// The left wing is the right one mirrored across X within the body's space.
			Model(world, gull ? gullWing : vultureWing, wing * Matrix.CreateScale(-1f, 1f, 1f) * body);
		}
	}

	void DrawFugitive(WorldShader world, Enemy e, Matrix body) {
		// A stronger sway than the thief's, up to 0.1 radians.
		Matrix pose = Matrix.CreateRotationZ(MathF.Sin(e.Anim * 1.7f) * .1f) * body;
		Matrix place = Matrix.CreateScale(FugitiveScale) * pose;
		// Spooked when someone is near, so her brightening the whole fight reads
		// as fear being cast before it reads as malice.
		world.Emissive = e.Shaken
			? new Vector3(.18f + .14f * MathF.Sin(e.Anim * 18f)) : Vector3.Zero;
		Model(world, fugitive, place);
		// The jewel glows red, pulsing between 80 and 100 percent. It spins in place before being
		// moved to its offset on the scaled body.
		world.Emissive = new Vector3(.8f, .15f, .2f) * (.8f + .2f * MathF.Sin(e.Anim * 5f));
		Model(world, ruby,
			Matrix.CreateScale(.32f) * Matrix.CreateRotationY(e.Anim * 2.4f)
			* Matrix.CreateTranslation(FugitiveJewel) * place);
		world.Emissive = Vector3.Zero;
	}

	/// <summary>The player's own carpet, seen on the backdrop of the sky's view.</summary>
	public void DrawPlayerCaster(WorldShader world, Player player) {
		// Bank, then tilt, then yaw, so banking happens about the carpet's own forward axis.
		Model(world, caster, Matrix.CreateRotationZ(player.Bank)
			* Matrix.CreateRotationX(player.Tilt)
			* Matrix.CreateRotationY(player.Yaw) * Matrix.CreateTranslation(player.Position));
	}

	public void DrawGlows(Matrix view, Matrix projection, MissionSession session, float time,
			Vector3 eye) {
		// Glows add light, test depth without writing it, and show from both sides. All three
		// states stay in force through every glow below and are reset at the end.
		device.BlendState = GlowBlend;
		device.DepthStencilState = DepthStencilState.DepthRead;
		device.RasterizerState = RasterizerState.CullNone;
		glow.View = view;
		glow.Projection = projection;
		// The nightshade sit stops time; don't let a beacon still pulse through it.
		if (session.State == MissionState.Active && session.Nymph?.StopsTime != true
				&& session.Current is { } objective && session.TargetPosition is { } target) {
			Vector3 flat = new(target.X - eye.X, 0f, target.Z - eye.Z);
			float distance = flat.Length();
			// Pulses between 0.7 and 1, and fades near the target: 30 or closer gives 0.12, 280 or
			// farther gives 1, and 155 gives 0.56.
			float pulse = (.85f + .15f * MathF.Sin(time * 3f))
				* MathHelper.Lerp(.12f, 1f, MathHelper.Clamp((distance - 30f) / 250f, 0f, 1f));
			Vector3 beam = objective.Kind switch {
				ObjectiveKind.Pickup => PickupBeacon,
				ObjectiveKind.Defend or ObjectiveKind.Chase or ObjectiveKind.Duel => DefendBeacon,
				_ => DeliverBeacon
			};
			glow.DiffuseColor = beam * pulse;
			// A beacon is one shaft, and it's far past the flags' draw distance,
			// so cap it and shrink it toward the eye rather than losing it.
			float shrink = 1f;
			Vector3 foot = target;
			// Keeps the beacon within range by drawing it at the same fraction along the line from
			// the eye, scaled by that fraction, so it covers the same angle on screen. At 2800
			// away it is drawn halfway, at half size.
			if (distance > BeaconMaxDistance) {
				shrink = BeaconMaxDistance / distance;
				foot = eye + (target - eye) * shrink;
			}
			Glow(beacon, Matrix.CreateScale(3.5f * shrink, BeaconHeight * shrink,
				3.5f * shrink) * Matrix.CreateTranslation(foot));
			// The ground ring, sized to the objective's radius, shows only within 500 and only for
			// kinds other than defend, chase and duel.
			if (distance < 500f && objective.Kind is not ObjectiveKind.Defend
					and not (ObjectiveKind.Chase or ObjectiveKind.Duel)) {
				glow.DiffuseColor = beam * (.85f + .15f * MathF.Sin(time * 3f));
				Glow(ring, Matrix.CreateScale(objective.Radius, 1f, objective.Radius)
					* Matrix.CreateTranslation(target + Vector3.Up * .6f));
			}
		}
		// Draw order below: blasts, then the nymph's wings and motes, the sorceress, portals, city
		// lights and impacts. Wings and shield switch to VeilBlend and back to GlowBlend
		// themselves.
		Blasts(session, time, eye);
		Nymph? glowing = session.Nymph;
		if (glowing is not null && glowing.Phase != NymphPhase.Gone) {
			NymphWings(view, projection, glowing);
			NymphGlows(glowing);
		}
		SorceressGlows(view, projection, session, time);
		foreach (Portal portal in session.Portals) PortalGlows(portal, time);
		CityLights(session.World.Lights, session.World.LightsSparkle, eye, time);
		foreach (Impact impact in session.Impacts)
			ImpactBurst(impact, session.Definition.Defense?.Kind ?? Guarded.Glass);
		device.BlendState = BlendState.Opaque;
		device.DepthStencilState = DepthStencilState.Default;
	}

	/// <summary>Every blast on screen: one flickering bolt, a ball at its head, and the
	/// hand's foreshock for the first instant, all folded into meshes built this frame.
	/// Built with the part's own static builders, so an equal call draws an equal frame.</summary>
	void Blasts(MissionSession session, float time, Vector3 eye) {
		// No gusts also means no launch arc, because the arc attaches to the newest gust.
		if (session.Gusts.Count == 0) return;
		// All bolts this frame are gathered into two builders, halo and core, which are drawn once
		// each at the end.
		MeshBuilder core = new(), halo = new();
		// The flicker beat advances 24 times a second. A bolt keeps its shape for one beat and
		// then re-jumps.
		int phase = (int)(time * BlastFlicker);
		foreach (Gust gust in session.Gusts) {
			// Each bolt re-jumps on its own schedule, so a volley doesn't stutter
			// in step; the seed is the blast and the beat, both already shared.
			float fade = MathHelper.Clamp(1f - gust.Age / 1.6f, 0f, 1f);
			// The seed joins this gust object's identity hash with the beat, so each bolt jumps
			// differently from the others.
			Random rng = new(HashCode.Combine(RuntimeHelpers.GetHashCode(gust), phase));
			Vector3 flight = Vector3.Normalize(gust.Velocity);
			Color core1 = new(BoltCore * fade), halo1 = new(BoltHalo * .35f * fade);
			// The main bolt runs back from the head along the flight line in 7 segments. Its tail
			// is 1.5 + 60·age long, capped at BlastTail: 4.5 at age 0.05, and 9 from age 0.125
			// onward.
			Zigzag(core, halo, rng, gust.Position,
				gust.Position - flight * MathF.Min(BlastTail, 1.5f + gust.Age * 60f),
				7, .5f, .05f, core1, halo1);
			// Wisps curl off it, the way a lightning bolt's side
			// arcs branch rather than run straight.
			for (int i = 0; i < 4; i++) {
				// Each wisp starts from a random direction pulled half a unit backward, so
				// branches lean behind the bolt, and runs 1 to 2.6 units long.
				Vector3 wisp = Vector3.Normalize(Jitter(rng) - flight * .5f)
					* (1f + rng.NextSingle() * 1.6f);
				Zigzag(core, halo, rng, gust.Position, gust.Position + wisp,
					3, .25f, .03f, core1, halo1);
			}
			// A spinning spark marks the head, dimmed by the same fade.
			glow.DiffuseColor = Vector3.One * fade;
			Glow(spark, Matrix.CreateScale(.4f) * Matrix.CreateRotationY(time * 20f)
				* Matrix.CreateTranslation(gust.Position));
		}
		// The palm's own white at the fingers, for the instant after the flick:
		// the bolt really does start there, and here it connects the two.
		if (session.SinceGust < LaunchArcSeconds && session.Gusts.MinBy(g => g.Age) is { } launch) {
			Player player = session.Flight.Player;
			Vector3 palm = RiderArm.Palm(eye, player.Look, RiderArm.Reach(session.SinceGust));
			Random rng = new(phase);
			float fade = 1f - session.SinceGust / LaunchArcSeconds;
			Zigzag(core, halo, rng, palm, launch.Position, 8, .12f, .012f,
				new Color(BoltCore * fade), new Color(BoltHalo * .3f * fade));
		}
		// One translation in and out, and one draw per tech for the lot, however
		// many blasts are lit this frame.
		glow.World = Matrix.Identity;
		glow.DiffuseColor = Vector3.One;
		// Unlit, so the vertex color is the whole of what it emits.
		foreach (MeshBuilder part in new[] { halo, core }) {
			VertexPositionNormalColor[] boltMesh = part.ToMesh().Vertices;
			if (boltMesh.Length == 0) continue;
			foreach (EffectPass pass in glow.CurrentTechnique.Passes) {
				pass.Apply();
				device.DrawUserPrimitives(PrimitiveType.TriangleList, boltMesh, 0, boltMesh.Length / 3);
			}
		}
	}

	/// <summary>One jagged path: start and finish joined by a straight middle, with
	/// the interior knots wrenched a little off the line, like any plasma arc.</summary>
	static void Zigzag(MeshBuilder core, MeshBuilder halo, Random rng, Vector3 from,
			Vector3 to, int steps, float jag, float half, Color c, Color h) {
		// Splits the path into `steps` segments. Each interior knot is pushed up to `jag` along
		// each axis; the last knot lands exactly on `to`. With 7 steps, knots 1 to 6 are jittered
		// and knot 7 is not. Each segment is a core beam of `half` and a halo beam 2.2 times as
		// wide.
		Vector3 prev = from;
		for (int i = 1; i <= steps; i++) {
			Vector3 knot = Vector3.Lerp(from, to, i / (float)steps);
			if (i < steps) knot += Jitter(rng) * jag;
			BayLandmarks.Beam(core, prev, knot, half, c);
			BayLandmarks.Beam(halo, prev, knot, half * 2.2f, h);
			prev = knot;
		}
	}

	/// <summary>A seeded offset in -1..1 a side, what the wisps hang their ends from.</summary>
	static Vector3 Jitter(Random rng) => new(
		rng.NextSingle() * 2f - 1f, rng.NextSingle() * 2f - 1f, rng.NextSingle() * 2f - 1f);

	void NymphWings(Matrix view, Matrix projection, Nymph n) {
		// The veils go to dust just before she does, so the light never meets the body.
		if (n.Form > .02f)
			Wings(view, projection, FormScale(n) * NymphPlace(n), n.Anim, n.Form, dawn: false);
	}

	void Wings(Matrix view, Matrix projection, Matrix body, float anim, float alpha, bool dawn) {
		// Builds one right-hand wing: scale about the root, lift about Z, then sweep back about Y
		// with a flutter of up to 0.1 radians. Each wing's phase offsets its flutter.
		Matrix Wing(Vector3 root, float lift, float sweep, float phase) =>
			Matrix.CreateScale(WingScale)
			* Matrix.CreateRotationZ(lift)
			* Matrix.CreateRotationY(-(sweep + MathF.Sin(anim * 4.5f + phase) * .1f))
			* Matrix.CreateTranslation(root);
		// Veil: erases what is behind it instead of adding light, so the waves
		// and the hull next door quiet down instead of glaring up.
		device.BlendState = VeilBlend;
		// Sets `veil`'s view, projection and alpha; the world matrix is set per draw in Veil.
		veil.View = view;
		veil.Projection = projection;
		veil.Alpha = alpha;
		Matrix upperRight = Wing(NymphModel.UpperWingRoot, .3f, .45f, 0f);
		Matrix lowerRight = Wing(NymphModel.LowerWingRoot, .05f, .6f, .9f);
		(VertexBuffer vb, Matrix w)[] pair = dawn ? [
			(wingUpperDawn, upperRight), (wingLowerDawn, lowerRight),
			(veinUpperDawn, upperRight), (veinLowerDawn, lowerRight) ] : [
			(wingUpper, upperRight), (wingLower, lowerRight),
			(veinUpper, upperRight), (veinLower, lowerRight) ];
		foreach (var (vb, w) in pair) {
			Veil(vb, w * body);
			// The left wing is the right one mirrored across X in body space.
			Veil(vb, w * Matrix.CreateScale(-1f, 1f, 1f) * body);
		}
		// Puts back the additive blend the callers inside DrawGlows expect.
		device.BlendState = GlowBlend;
	}

	/// <summary>
	/// Draws one buffer lit and translucent with `veil`, using whatever blend state the caller has
	/// set.
	/// </summary>
	void Veil(VertexBuffer vb, Matrix world) {
		veil.World = world;
		device.SetVertexBuffer(vb);
		foreach (EffectPass pass in veil.CurrentTechnique.Passes) {
			pass.Apply();
			device.DrawPrimitives(PrimitiveType.TriangleList, 0, vb.VertexCount / 3);
		}
	}

	void CityLights(IReadOnlyList<Vector3> lights, bool sparkles, Vector3 eye, float time) {
		for (int i = 0; i < lights.Count; i++) {
			Vector3 at = lights[i];
			// Each light twinkles between 0.3 and 1. The index shifts the phase so neighbours
			// don't pulse together.
			float twinkle = .65f + .35f * MathF.Sin(time * 5f + i * 1.3f);
			// With sparkles on, a light flashes white whenever 7·i plus the eight-per-second beat
			// is a multiple of 23. At beat 0 that is lights 0, 23, 46…; at beat 2 it is lights 3,
			// 26, 49….
			bool bright = sparkles && (i * 7 + (int)(time * 8f)) % 23 == 0;
			glow.DiffuseColor = bright ? new Vector3(1.2f, 1.2f, 1.2f) : new Vector3(1f, .72f, .32f) * twinkle;
			// Size grows with distance so far lights stay visible: 0.45 up to about 129 units, 3.5
			// at 1000.
			float size = MathF.Max(.45f, Vector3.Distance(at, eye) * .0035f);
			Glow(spark, Matrix.CreateScale(size) * Matrix.CreateRotationY(time + i)
				* Matrix.CreateTranslation(at));
		}
	}

	void NymphGlows(Nymph n) {
		// Strength never drops below 0.4, so the motes outlast her fading body.
		DriftingEmbers(NymphPlace(n), n.Anim, Math.Max(n.Form, .4f), Nightshade, 1f);
	}

	/// <summary>Motes climbing through the body and away from it.</summary>
	void DriftingEmbers(Matrix place, float anim, float strength, Vector3 color, float scale) {
		// Ten motes spaced π/5 apart circle the chest height. Each has a fixed radius between 0.55
		// and 1.25 and rises and falls 0.8. Positions go through `place`, so a scaled placement
		// such as the sorceress's spreads them too, while `scale` sizes the sparks themselves.
		for (int m = 0; m < 10; m++) {
			float a = anim * .8f + m * MathF.PI / 5f;
			float wobble = .9f + .35f * MathF.Sin(m * 2.1f);
			Vector3 local = new(MathF.Cos(a) * wobble,
				NymphModel.ChestHeight + MathF.Sin(anim * 1.1f + m) * .8f, MathF.Sin(a) * wobble);
			float twinkle = .5f + .5f * MathF.Sin(anim * 6f + m * 1.7f);
			glow.DiffuseColor = color * (twinkle * strength * .8f);
			Glow(spark, Matrix.CreateScale(.07f * scale) * Matrix.CreateRotationY(anim * 3f + m)
				* Matrix.CreateTranslation(Vector3.Transform(local, place)));
		}
	}

	/// <summary>The same lift as the rest of the model, so her power walks with it.</summary>
	static Matrix SorceressPlace(Enemy e) =>
		Matrix.CreateScale(SorceressScale) * Matrix.CreateRotationY(e.Yaw)
		* Matrix.CreateTranslation(e.Position - Vector3.Up * NymphModel.ChestHeight * SorceressScale
			+ Vector3.Up * MathF.Sin(e.Anim * 1.3f) * .3f);

	void DrawSorceress(WorldShader world, MissionSession session, Enemy e) {
		// Falls to one knee and stays until the spell comes off.
		Matrix pose = e.Timer > 0f && session.Dueling
			? Matrix.CreateRotationX(-.35f * e.Timer) : Matrix.Identity;
		Matrix place = pose * SorceressPlace(e);
		// Freed, she warms to dawn emissive over her first second. Shaken while dueling, she
		// flickers violet between 0.04 and 0.2. Otherwise she has no emissive.
		world.Emissive = session.SorceressFreed
				? Dawnlight * .12f * MathF.Min(1f, session.SinceFreed)
				: e.Shaken && session.Dueling
					? HexViolet * (.12f + .08f * MathF.Sin(e.Anim * 16f))
					: Vector3.Zero;
		Model(world, session.SorceressFreed ? nymphDawn : nymph, place);
		world.Emissive = Vector3.Zero;
	}

	void DrawHexes(WorldShader world, MissionSession session, float time) {
		// Meant to be seen: midnight darkfire where she gathers it.
		for (int i = 0; i < session.Hexes.Count; i++) {
			Hex hex = session.Hexes[i];
			// Each hex orb flickers violet between 0.4 and 1, with its index offsetting the phase.
			world.Emissive = HexViolet * (.7f + .3f * MathF.Sin(time * 20f + i));
			Model(world, darkOrb, Matrix.CreateScale(.7f) * Matrix.CreateTranslation(hex.Position));
		}
		world.Emissive = Vector3.Zero;
	}

	void SorceressGlows(Matrix view, Matrix projection, MissionSession session, float time) {
		Enemy? herself = session.Sorceress;
		if (herself is not null) {
			Matrix sorceress = SorceressPlace(herself);
			// Both her vees change together, from dark over blue to bright over gold.
			bool free = session.SorceressFreed;
			// Her wings are always fully opaque and switch to the dawn set once freed. Her motes
			// use the same scaled placement as her body.
			Wings(view, projection, sorceress, herself.Anim, 1f, free);
			DriftingEmbers(sorceress, herself.Anim, 1f, free ? Dawnlight : Nightshade, SorceressScale);
			if (session.SorceressShielded) {
				// The shield is the dark orb mesh scaled to ShieldRadius and drawn as a lit veil.
				// Opacity pulses between 0.28 and 0.4, with a violet emissive that is cleared
				// right after.
				device.BlendState = VeilBlend;
				veil.Alpha = ShieldOpacity * (.85f + .15f * MathF.Sin(time * 2f));
				veil.EmissiveColor = HexViolet * .45f;
				Veil(darkOrb, Matrix.CreateScale(ShieldRadius)
					* Matrix.CreateTranslation(herself.Position));
				veil.EmissiveColor = Vector3.Zero;
				device.BlendState = GlowBlend;
				// Fourteen sparks ride the shield's surface. Their azimuth turns 0.6 radians a
				// second and their elevation swings up to 1.2 radians.
				for (int i = 0; i < 14; i++) {
					float az = time * .6f + i * MathF.Tau / 14f;
					float el = MathF.Sin(time * .9f + i * 1.9f) * 1.2f;
					Vector3 dir = new(MathF.Cos(az) * MathF.Cos(el), MathF.Sin(el),
						MathF.Sin(az) * MathF.Cos(el));
					Vector3 at = herself.Position + dir * ShieldRadius;
					glow.DiffuseColor = Nightshade * .6f;
					Glow(spark, Matrix.CreateScale(.18f) * Matrix.CreateTranslation(at));
				}
			}
			// For 2.5 seconds after she is freed, 24 sparks burst outward. Their radius grows from
			// 2 to 28 while their brightness falls to zero.
			if (free && session.SinceFreed < 2.5f) {
				float t = session.SinceFreed / 2.5f;
				for (int i = 0; i < 24; i++) {
					float h = i * MathF.Tau / 24f;
					Vector3 at = herself.Position + new Vector3(MathF.Cos(h),
						MathF.Sin(i * 1.3f) * .3f, MathF.Sin(h)) * (2f + t * 26f);
					glow.DiffuseColor = Dawnlight * (1f - t);
					Glow(spark, Matrix.CreateScale(.5f) * Matrix.CreateRotationY(h + t * 4f)
					* Matrix.CreateTranslation(at));
				}
			}
		}
		// Each hex trails five sparks behind it, 0.9 apart against its velocity, shrinking and
		// dimming with distance.
		foreach (Hex hex in session.Hexes) {
			Vector3 back = -Vector3.Normalize(hex.Velocity);
			for (int i = 1; i <= 5; i++) {
				glow.DiffuseColor = HexViolet * (1f - i / 6f) * .8f;
				Glow(spark, Matrix.CreateScale(.35f * (1f - i / 7f))
					* Matrix.CreateRotationY(time * 9f + i)
					* Matrix.CreateTranslation(hex.Position + back * i * .9f));
			}
		}
	}

	/// <summary>The hit that got through, seen where the blow landed.</summary>
	void ImpactBurst(Impact impact, Guarded kind) {
		// Reaches 1 at 0.6 seconds, when the sparks have spread 3 units out and gone dark.
		float grow = impact.Age / .6f;
		for (int i = 0; i < 7; i++) {
			// Seven sparks spaced 2.4 radians apart, each with its own rise from 0.3 to 0.9, move
			// outward with `grow`.
			float h = i * 2.4f;
			Vector3 spray = new(MathF.Cos(h), .6f + .3f * MathF.Sin(i * 1.7f), MathF.Sin(h));
			Vector3[] used = kind == Guarded.Flame ? Embers : GlassShards;
			glow.DiffuseColor = used[i % used.Length] * (1f - grow) * .9f;
			Glow(spark, Matrix.CreateScale(.25f) * Matrix.CreateRotationY(h + grow * 6f)
				* Matrix.CreateTranslation(impact.Position + spray * grow * 3f));
		}
	}

	void PortalGlows(Portal portal, float time) {
		// A door still opening has no iris to speak of until it has grown.
		float grow = PortalSize(portal);
		// Skips the swirl while the portal is under 0.05 units across.
		if (grow < .05f) return;
		Matrix place =
			Matrix.CreateRotationY(portal.Yaw) * Matrix.CreateTranslation(portal.Position);
		Vector3 ringColor = IsHers(portal) ? Nightshade * .6f : Vector3.One;
		// The swirl direction flips with `True`, so the two kinds of door read differently.
		float swirlDir = portal.True ? -1f : 1f;
		// The swirls are drawn on both faces, 0.08 in front and behind. The outer layer is 0.97 of
		// the size and turns 1.4 radians a second; the inner layer is 0.6 of the size and turns
		// the other way at 2.2.
		foreach (float t in new[] { -.08f, .08f }) {
			Matrix slide = Matrix.CreateTranslation(0f, 0f, t);
			glow.DiffuseColor = ringColor * .5f;
			Glow(portalSwirl, Matrix.CreateScale(grow * .97f, grow * .97f, 1f)
				* Matrix.CreateRotationZ(-time * 1.4f * swirlDir)
				* slide * place);
			glow.DiffuseColor = ringColor * .28f;
			Glow(portalSwirl, Matrix.CreateScale(grow * .6f, grow * .6f, 1f)
				* Matrix.CreateRotationZ(time * 2.2f * swirlDir)
				* slide * place);
		}
		// The beads run around the rim.
		for (int i = 0; i < 14; i++) {
			// Fourteen beads circle just outside the rim at 0.9 radians a second, breathing 6
			// percent in and out.
			float around = time * .9f + i * MathF.Tau / 14f;
			Vector3 spot = new Vector3(MathF.Cos(around), MathF.Sin(around), 0f)
				* grow * (1.05f + .06f * MathF.Sin(time * 3f + i));
			glow.DiffuseColor = ringColor * (.6f + .4f * MathF.Sin(time * 7f + i * 2.3f));
			Glow(spark, Matrix.CreateScale(.14f) * Matrix.CreateRotationY(time * 4f + i)
				* Matrix.CreateTranslation(spot) * place);
		}
	}

	/// <summary>
	/// Draws one solid model through the world shader. World is put back to identity afterward so a
	/// later draw that doesn't set it never inherits this transform.
	/// </summary>
	void Model(WorldShader shader, VertexBuffer vb, Matrix world) {
		shader.World = world;
		shader.Apply();
		device.SetVertexBuffer(vb);
		// Triangle lists only, so a buffer's vertex count is taken to be a multiple of three; Glow
		// and Veil count the same way.
		device.DrawPrimitives(PrimitiveType.TriangleList, 0, vb.VertexCount / 3);
		shader.World = Matrix.Identity;
	}

	/// <summary>
	/// Draws one buffer additively with `glow`. The caller sets DiffuseColor first to tint it.
	/// </summary>
	void Glow(VertexBuffer vb, Matrix world) {
		glow.World = world;
		device.SetVertexBuffer(vb);
		foreach (EffectPass pass in glow.CurrentTechnique.Passes) {
			pass.Apply();
			device.DrawPrimitives(PrimitiveType.TriangleList, 0, vb.VertexCount / 3);
		}
	}

	/// <summary>
	/// Copies the built mesh into a write-only GPU buffer sized to its vertices. The renderer owns
	/// the buffer, and Dispose releases it.
	/// </summary>
	VertexBuffer Upload(MeshBuilder mb) {
		VertexPositionNormalColor[] v = mb.ToMesh().Vertices;
		VertexBuffer vb = new(device, VertexPositionNormalColor.Declaration, v.Length,
			BufferUsage.WriteOnly);
		vb.SetData(v);
		return vb;
	}

	static MeshBuilder Gem(Color c) {
		MeshBuilder mb = new();
		// A six-sided double cone: a point at −0.9, its widest point at the middle, and a
		// flattened top at 0.45.
		mb.Lathe(Vector3.Zero, [(0f, -.9f), (.7f, 0f), (.45f, .35f), (0f, .45f)], 6, c);
		return mb;
	}

	static MeshBuilder Lamp() {
		MeshBuilder mb = new();
		Color gold = Palette.Of(Surface.Gold);
		// A ten-sided gold lamp body, with a spout made of two slanted triangles and a darker
		// handle on the other side.
		mb.Lathe(Vector3.Zero, [(0f, 0f), (.5f, .12f), (.7f, .38f), (.5f, .58f), (.15f, .66f),
			(.15f, .82f), (.3f, .88f), (0f, 1f)], 10, gold);
		mb.DoubleTri(new(.45f, .3f, .14f), new(.45f, .5f, 0f), new(1.35f, .72f, 0f), gold);
		mb.DoubleTri(new(.45f, .3f, -.14f), new(.45f, .5f, 0f), new(1.35f, .72f, 0f), gold);
		mb.DoubleTri(new(-.55f, .5f, 0f), new(-.95f, .65f, 0f), new(-.55f, .25f, 0f),
			Palette.Shade(gold, .85f));
		return mb;
	}

	static MeshBuilder Thief() {
		MeshBuilder mb = new();
		Color cloak = new(44, 26, 54), straps = new(150, 32, 40), metal = new(30, 28, 36);
		Color mask = new(168, 118, 84);
		// A flat cloak slab with strap bands at either end. The figure stands on it, offset toward
		// one end.
		mb.Box(new(-.8f, -.08f, -1.3f), new(.8f, .04f, 1.3f), cloak, true);
		mb.Box(new(-.8f, .04f, -1.3f), new(.8f, .07f, -1.15f), straps, true);
		mb.Box(new(-.8f, .04f, 1.15f), new(.8f, .07f, 1.3f), straps, true);
		// A conic body, a pale mask, and a hood; his steel glints.
		Vector3 head = new(0f, .04f, .3f);
		mb.Lathe(head, [(.45f, 0f), (.38f, 1.1f), (.22f, 1.35f), (0f, 1.35f)], 8, metal);
		mb.Lathe(head + new Vector3(0f, 1.33f, 0f), [(0f, 0f), (.22f, .06f), (.24f, .2f), (.15f, .34f), (0f, .36f)], 7, mask);
		mb.Lathe(head + new Vector3(0f, 1.55f, 0f), [(.27f, 0f), (.27f, .18f), (.12f, .3f), (0f, .32f)], 7, straps);
		// Two metal bars, one on each side, at hand height.
		foreach (float side in new[] { -.4f, .28f })
			mb.Box(new(side, 1f, -.45f), new(side + .12f, 1.12f, .35f), metal, true);
		return mb;
	}

	// A dark knight: cloaked, beaked, and bearing the stolen lamp.
	static MeshBuilder Fugitive() {
		MeshBuilder mb = new();
		Color cloak = new(150, 22, 36), trim = new(26, 30, 58), accent = Palette.Of(Surface.Gold),
			robe = new(26, 30, 58), gems = new(120, 18, 30), mask = new(196, 150, 118),
			shade = new(14, 12, 16);
		// A sweeping velvet robe, gone tailing behind her as though the wind
		// got under it.
		mb.Box(new(-.85f, -.08f, -1.4f), new(.85f, .04f, 1.4f), cloak, true);
		mb.Box(new(-.85f, .04f, -1.4f), new(.85f, .07f, -1.24f), accent, true);
		mb.Box(new(-.85f, .04f, 1.24f), new(.85f, .07f, 1.4f), accent, true);
		// A front that hangs open all the way to the tail.
		mb.Box(new(-.85f, .04f, -1.24f), new(-.74f, .06f, 1.24f), accent, true);
		mb.Box(new(.74f, .04f, -1.24f), new(.85f, .06f, 1.24f), accent, true);
		mb.Box(new(-.3f, .04f, -.3f), new(.3f, .06f, .3f), Palette.Shade(accent, .85f), true);
		// Gold chains across the collar, each a hem on a stub of its own,
		// with the same fold between.
		for (int i = 0; i < 6; i++) {
			float across = -.7f + i * .28f;
			mb.Box(new(across - .03f, -.06f, -1.58f), new(across + .03f, 0f, -1.4f), accent, true);
			mb.Box(new(across - .03f, -.06f, 1.4f), new(across + .03f, 0f, 1.58f), accent, true);
		}
		// A hood over a beak, robed up past a narrow waist.
		Vector3 head = new(0f, .04f, .3f);
		mb.Lathe(head, [(.42f, 0f), (.34f, .9f), (.24f, 1.32f), (0f, 1.36f)], 9, robe);
		// Two triangles make a dark red panel slanting from the shoulders down toward the tail.
		mb.DoubleTri(new(-.32f, 1.3f, .45f), new(.32f, 1.3f, .45f), new(-.5f, .35f, 1.35f), gems);
		mb.DoubleTri(new(.32f, 1.3f, .45f), new(.5f, .35f, 1.35f), new(-.5f, .35f, 1.35f), gems);
		mb.Lathe(head + new Vector3(0f, 1.33f, 0f),
			[(0f, 0f), (.2f, .06f), (.22f, .2f), (.14f, .33f), (0f, .35f)], 8, mask);
		mb.Box(new(-.225f, 1.48f, .04f), new(.225f, 1.56f, .5f), shade, true);
		mb.Lathe(head + new Vector3(0f, 1.45f, .04f),
			[(.27f, 0f), (.26f, .22f), (.12f, .34f), (.02f, .4f), (0f, .4f)], 8, trim);
		// The lamp, now stolen away with it.
		mb.Box(new(-.42f, .95f, -.3f), new(-.3f, 1.08f, .35f), trim, true);
		mb.Box(new(.3f, 1.1f, 0f), new(.42f, 2.1f, .12f), trim, true);
		mb.Box(new(.31f, 2.1f, .01f), new(.41f, 2.2f, .11f), mask, true);
		return mb;
	}

	static MeshBuilder Brute() {
		MeshBuilder mb = new();
		Color iron = new(96, 20, 26), trim = new(40, 30, 24), body = new(78, 52, 34);
		Color skin = new(150, 104, 76), wood = new(92, 62, 36);
		// Broad shoulders, a great pauldron each side, and a two-handed haft.
		mb.Box(new(-1.2f, -.1f, -1.8f), new(1.2f, .05f, 1.8f), iron, true);
		mb.Box(new(-1.2f, .05f, -1.8f), new(1.2f, .09f, -1.6f), trim, true);
		mb.Box(new(-1.2f, .05f, 1.6f), new(1.2f, .09f, 1.8f), trim, true);
		Vector3 torso = new(0f, .05f, .4f);
		mb.Lathe(torso, [(.75f, 0f), (.7f, 1.2f), (.62f, 1.75f), (.3f, 2f), (0f, 2.02f)], 8, body);
		mb.Lathe(torso + new Vector3(0f, 1.98f, 0f), [(0f, 0f), (.28f, .08f), (.3f, .26f), (.18f, .44f), (0f, .46f)], 7, skin);
		mb.Lathe(torso + new Vector3(0f, 2.25f, 0f), [(.33f, 0f), (.33f, .16f), (.14f, .3f), (0f, .32f)], 7, trim);
		mb.Box(new(-.95f, 1.35f, .1f), new(-.7f, 1.6f, .6f), body, true);
		mb.Box(new(.7f, 1.35f, -.3f), new(.95f, 1.6f, .6f), body, true);
		// A wooden haft rising to 2.9, with a darker block near its top.
		mb.Box(new(.72f, 1.35f, -.75f), new(.93f, 2.9f, -.5f), wood, true);
		mb.Box(new(.66f, 2.4f, -.8f), new(.99f, 2.95f, -.45f), Palette.Shade(wood, .8f), true);
		return mb;
	}

	static MeshBuilder GullBody() {
		MeshBuilder b = new();
		Color paint = new(238, 238, 234);
		// A white body with a gray back, a head, a yellow beak and a flat tail triangle.
		b.Box(new(-.16f, -.12f, -.45f), new(.16f, .12f, .4f), paint, true);
		b.Box(new(-.15f, .12f, -.35f), new(.15f, .15f, .3f), new(160, 166, 176), true);
		b.Box(new(-.09f, .02f, -.65f), new(.09f, .18f, -.45f), paint, true);
		b.Box(new(-.03f, .06f, -.82f), new(.03f, .11f, -.65f), new(236, 190, 60), true);
		b.DoubleTri(new(-.15f, 0f, .35f), new(.15f, 0f, .35f), new(0f, .02f, .75f), paint);
		return b;
	}

	static MeshBuilder GullWing() {
		MeshBuilder b = new();
		Color tipMetal = new(160, 166, 176);
		// Two metal triangles make the inner wing, and a dark triangle makes the tip. The root
		// sits at x = 0 so the flap pivots there.
		b.DoubleTri(new(0f, 0f, -.18f), new(1f, .05f, -.1f), new(0f, 0f, .2f), tipMetal);
		b.DoubleTri(new(0f, 0f, .2f), new(1f, .05f, -.1f), new(1f, .05f, .12f), tipMetal);
		b.DoubleTri(new(1f, .05f, -.1f), new(1f, .05f, .12f), new(1.45f, .02f, .06f), new(30, 30, 34));
		return b;
	}

	static MeshBuilder VultureBody() {
		MeshBuilder b = new();
		Color body = new(58, 44, 36);
		// A dark box body with a pale ruff, a pinkish head, a yellow beak and a flat tail.
		b.Box(new(-.25f, -.2f, -.6f), new(.25f, .2f, .6f), body, true);
		b.Lathe(new(0f, -.05f, -.6f), [(.22f, 0f), (.2f, .3f), (0f, .14f)], 6, new(226, 216, 200));
		b.Box(new(-.1f, .02f, -.98f), new(.1f, .2f, -.6f), new(196, 142, 128), true);
		b.Box(new(-.04f, .02f, -1.12f), new(.04f, .3f, -.98f), new(226, 196, 90), true);
		b.DoubleTri(new(-.25f, 0f, .55f), new(.25f, 0f, .55f), new(0f, .02f, 1.2f), body);
		return b;
	}

	static MeshBuilder VultureWing() {
		MeshBuilder b = new();
		Color dark = new(50, 38, 32);
		b.DoubleTri(new(0f, 0f, -.35f), new(1.6f, .05f, -.25f), new(0f, 0f, .35f), dark);
		b.DoubleTri(new(0f, 0f, .35f), new(1.6f, .05f, -.25f), new(1.6f, .05f, .3f), dark);
		// Four feather tips fan out past the wing edge, each 0.15 apart, slightly lower and
		// darker.
		for (int i = 0; i < 4; i++) {
			float x = -.2f + i * .15f;
			b.DoubleTri(new(1.6f, .05f, x), new(1.6f, .05f, x + .12f), new(2.3f, .1f - i * .03f, x + .04f), Palette.Shade(dark, .85f));
		}
		return b;
	}

	static MeshBuilder Beacon() {
		MeshBuilder mb = new();
		// A unit-tall shaft in three bands, darkening upward. Under additive blending a darker
		// vertex adds less light, so the beam fades toward its top once scaled to BeaconHeight.
		mb.Lathe(Vector3.Zero, [(1f, 0f), (1f, .04f)], 16, new Color(140, 140, 140));
		mb.Lathe(Vector3.Zero, [(1f, .04f), (.85f, .25f)], 16, new Color(80, 80, 80));
		mb.Lathe(Vector3.Zero, [(.85f, .25f), (.6f, 1f)], 16, new Color(36, 36, 36));
		return mb;
	}

	static MeshBuilder Ring() {
		MeshBuilder mb = new();
		// A thin flat band from radius 0.94 to 1, with 48 sides so it stays round when scaled to a
		// large objective radius.
		mb.Lathe(Vector3.Zero, [(1f, 0f), (.94f, 0f)], 48, new Color(150, 150, 150));
		return mb;
	}

	static MeshBuilder PlayerCaster() {
		MeshBuilder mb = new();
		// An all-black flat slab with a six-sided figure standing on it.
		mb.Box(new(-1f, -.05f, -2.8f), new(1f, .02f, .6f), Color.Black, true);
		mb.Lathe(Vector3.Zero, [(.3f, 0f), (.25f, 1.45f), (.12f, 1.75f), (0f, 1.8f)], 6, Color.Black);
		return mb;
	}

	public void Dispose() {
		// Releases both effects and every uploaded buffer, including the casket from CasketModel.
		// The renderer owns each one, so nothing may draw after this.
		glow.Dispose();
		veil.Dispose();
		foreach (VertexBuffer buffer in new[] {
			ruby, emerald, lamp, thief, vultureBody, vultureWing, beacon, ring,
			caster, brute, gullBody, gullWing,
			nymph, wingUpper, wingLower, veinUpper, veinLower, darkOrb, spark,
			portalRim, portalDisc, portalDiscDark, portalSwirl,
			flame, fugitive, casket,
			nymphDawn, wingUpperDawn, wingLowerDawn, veinUpperDawn, veinLowerDawn
		}) buffer.Dispose();
	}
}

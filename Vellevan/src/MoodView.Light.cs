using System;
using UnityEngine;

namespace Vellevan
{
	public sealed partial class MoodView
	{
		/// <summary>Paints a mood: the wind and the clouds' drift, the sun or the moon, the light from all
		/// round, the fog, the wash of colour and the air the shaders read.</summary>
		void Apply(Vellevan.Core.Mood m, float dt)
		{
			Balance();
			drift += DriftAfter(m, dt);
			swayed += dt;
			Wind = Quaternion.Euler(0f, m.WindFrom + 180f, 0f) * Vector3.forward * m.Wind;
			Shader.SetGlobalVector(SwayId, new Vector4(Wind.x, Wind.z, swayed, 0f));
			Vector3 toSun = SunAt(m);
			ToSun = toSun;
			Air air = AirOf(m, toSun);
			DrawAir(toSun);
			// The scene's light is the sun through the air and under the clouds, or the moon from the
			// other way when it is the stronger.
			float bySun = SunStrength * Dip(toSun.y) * Mathf.Lerp(1f, m.ClearSun, air.Cover) * air.Dim * air.Day;
			float byMoon = MoonStrength * air.MoonLit * air.Dim * (1f - air.Cover);
			bool moonlit = byMoon > bySun;
			Vector3 colour = moonlit ? new Vector3(MoonLight.r, MoonLight.g, MoonLight.b) : Vector3.Scale(Balanced(SunColour(toSun)), air.Tint);
			float strength = moonlit ? byMoon : bySun;
			Vector3 from = LightFrom(moonlit ? -toSun : toSun);
			if (sun)
			{
				sun.transform.rotation = Quaternion.LookRotation(-from);
				sun.color = new Color(colour.x, colour.y, colour.z);
				sun.intensity = strength;
			}
			// Full sun gives the light the plain noon was balanced with.
			Vector3 light = colour * (SunBright / Mathf.Max(1e-05f, Lum(colour)) * strength / SunStrength);
			float level = LevelUp(air.Day, air.Dim * (1f - 0.25f * air.Cover));
			float kept = Mathf.Lerp(NightColour, 1f, air.Day);
			// The light from all round is worked out again only when the sun or the sky changed.
			Vector4 key = new Vector4(m.Clouds, m.Dark, m.Moon, strength);
			int own = HashCode.Combine(m.Sky, m.Horizon, m.SkyOwn, m.HorizonOwn, m.CloudKind);
			if (!skyLightMade || (toSun - skyLightSun).sqrMagnitude > 1e-06f || key != skyLightKey || own != skyLightOwn)
			{
				skyLight = AllRound(in air, level, kept, light * from.y);
				skyLightMade = true;
				skyLightSun = toSun;
				skyLightKey = key;
				skyLightOwn = own;
			}
			allRound = skyLight;
			Daylight = air.Day * air.Dim;
			OwnLight = Mathf.Lerp(OwnLightInTheDark, OwnLightByDay, Daylight);
			OnThings = Things(allRound, light, Flash);
			Shader.SetGlobalFloat(DaylightId, Daylight);
			Shader.SetGlobalFloat(OwnLightId, OwnLight);
			Shader.SetGlobalVector(ThingsLightId, OnThings);
			Shader.SetGlobalVector(AirLightId, AirRaw(allRound));
			// Fog reaches where 1.73 over its density says: under liquid as far as one sees in it,
			// else the mood's fog, never clearer than clear air.
			float clearFog = FarView.Showing ? FarView.ClearFog : ClearFog;
			float fogDensity = underSee >= 0f ? 1.73f / Mathf.Max(0.5f, underSee)
				: m.Fog > 0f ? Mathf.Max(clearFog, 1.73f / m.Fog) : clearFog;
			// Under liquid the fog colour is the liquid's, which UnderLiquid put in FogColour.
			Vector3 side = Vector3.Lerp(air.SeenHorizon, air.CloudBase, air.Cover) * air.Dim;
			RenderSettings.fogColor = m.FogColour >= 0 ? (Rgb(m.FogColour) * air.Dim).linear : new Color(side.x, side.y, side.z);
			Depth(m, in air, fogDensity, Daylight);
			if (grade != null) grade.colorFilter.value = Rgb(m.Tint);
		}
	}
}

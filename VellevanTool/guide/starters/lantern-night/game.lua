-- Lantern Night: a dark night on a meadow, with an unlit lantern near each corner.
-- Everyone carries a light of their own. Walk into a lantern to light it: when all four are lit, everyone wins.
card { name = "Lantern Night", blurb = "Light the four lanterns of the meadow together.", max_players = 8 }
mood { time = 23 }

blocks {
  grass = { look = "grass" },
  lantern = { look = "planks", solid = false },
  lit_lantern = { look = "planks", tint = "#FFC040", light = 15, solid = false },
}

map {
  size = { 40, 16, 40 },
  fill { from = { 0, 0, 0 }, to = { 39, 3, 39 }, block = "grass" },
  fill { from = { 5, 4, 5 }, to = { 5, 4, 5 }, block = "lantern" },
  fill { from = { 34, 4, 5 }, to = { 34, 4, 5 }, block = "lantern" },
  fill { from = { 5, 4, 34 }, to = { 5, 4, 34 }, block = "lantern" },
  fill { from = { 34, 4, 34 }, to = { 34, 4, 34 }, block = "lantern" },
  zone { name = "southwest", from = { 4, 4, 4 }, to = { 6, 5, 6 } },
  zone { name = "southeast", from = { 33, 4, 4 }, to = { 35, 5, 6 } },
  zone { name = "northwest", from = { 4, 4, 33 }, to = { 6, 5, 35 } },
  zone { name = "northeast", from = { 33, 4, 33 }, to = { 35, 5, 35 } },
  spawn { name = "middle", at = { 20, 20 }, facing = "north" },
}

local lit = 0
function on.join(p) p:spawn("middle"); p:light({ reach = 9, flicker = 0.2 }) end
function on.enter(zone, p)
  if world.get(zone.name) ~= "lantern" then return end
  world.set(zone.name, "lit_lantern")
  lit = lit + 1
  if lit == 4 then win("everyone") end
end

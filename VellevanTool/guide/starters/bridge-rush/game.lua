-- Bridge Rush: two teams on two islands with one bridge between them.
-- The first player to reach the far end of the other team's island wins it for their team.
card { name = "Bridge Rush", blurb = "Cross the bridge and reach the far end of the other island.",
  teams = { { id = "red" }, { id = "blue" } }, max_players = 8 }

blocks {
  stone = { look = "stone", break_time = 1 },
  planks = { look = "planks" },
}
items { planks = { kind = "block", block = "planks", count = 16 } }
kit "builder" { "planks" }

map {
  size = { 48, 24, 24 },
  fill { from = { 0, 0, 0 }, to = { 11, 7, 23 }, block = "stone" },
  fill { from = { 36, 0, 0 }, to = { 47, 7, 23 }, block = "stone" },
  fill { from = { 12, 7, 11 }, to = { 35, 7, 12 }, block = "planks" },
  zone { name = "red_end", team = "red", from = { 0, 8, 0 }, to = { 1, 11, 23 } },
  zone { name = "blue_end", team = "blue", from = { 46, 8, 0 }, to = { 47, 11, 23 } },
  spawn { name = "red_spawn", at = { 6, 12 }, facing = "east" },
  spawn { name = "blue_spawn", at = { 41, 12 }, facing = "west" },
}

function on.join(p) p:spawn(p.team .. "_spawn"); p:equip("builder") end
function on.enter(zone, p) if zone.team ~= p.team then win(p.team) end end

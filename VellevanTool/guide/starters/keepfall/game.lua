-- Keepfall: two teams on two islands, each with a keep: a stone tower with the team's heart on its top.
-- A keep falls when its heart is broken: the first player to break the other team's heart wins for their team.
card { name = "Keepfall", blurb = "Climb the other team's keep and break its heart.",
  teams = { { id = "red" }, { id = "blue" } }, max_players = 8 }

blocks {
  stone = { look = "stone", break_time = 1 },
  planks = { look = "planks" },
  red_heart = { look = "planks", tint = "#E63329" },
  blue_heart = { look = "planks", tint = "#296BEB" },
}
items { planks = { kind = "block", block = "planks", count = 16 } }
kit "builder" { "planks" }

map {
  size = { 48, 24, 24 },
  fill { from = { 0, 0, 0 }, to = { 11, 7, 23 }, block = "stone" },
  fill { from = { 36, 0, 0 }, to = { 47, 7, 23 }, block = "stone" },
  fill { from = { 12, 7, 11 }, to = { 35, 7, 12 }, block = "planks" },
  fill { from = { 1, 8, 10 }, to = { 3, 12, 12 }, block = "stone" },
  fill { from = { 44, 8, 10 }, to = { 46, 12, 12 }, block = "stone" },
  mark { name = "red_heart", team = "red", at = { 2, 11 }, block = "red_heart" },
  mark { name = "blue_heart", team = "blue", at = { 45, 11 }, block = "blue_heart" },
  spawn { name = "red_spawn", at = { 8, 12 }, facing = "east" },
  spawn { name = "blue_spawn", at = { 39, 12 }, facing = "west" },
}

function on.join(p) p:spawn(p.team .. "_spawn"); p:equip("builder") end
function on.mark_broken(heart, p) if p then win(p.team) end end

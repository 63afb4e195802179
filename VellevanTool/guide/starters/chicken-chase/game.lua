-- Chicken Chase: chickens wander about a fenced yard. Run into one to catch it.
-- The first player to catch three chickens wins. The chickens have the kit's chicken body and skin.
card { name = "Chicken Chase", blurb = "Catch three chickens before anyone else.", max_players = 8 }

blocks {
  grass = { look = "grass" },
  planks = { look = "planks" },
}
animals { chicken = { body = "chicken", speed = 1.5, run = 3 } }

map {
  size = { 32, 16, 32 },
  fill { from = { 0, 0, 0 }, to = { 31, 3, 31 }, block = "grass" },
  fill { from = { 0, 4, 0 }, to = { 31, 5, 0 }, block = "planks" },
  fill { from = { 0, 4, 31 }, to = { 31, 5, 31 }, block = "planks" },
  fill { from = { 0, 4, 1 }, to = { 0, 5, 30 }, block = "planks" },
  fill { from = { 31, 4, 1 }, to = { 31, 5, 30 }, block = "planks" },
  animal { kind = "chicken", at = { 16, 16 }, count = 12, within = 10 },
  spawn { name = "yard", at = { 16, 4 }, facing = "north" },
}

local caught = {}
function on.join(p) p:spawn("yard") end
function on.start() for _, chicken in ipairs(animals("chicken")) do chicken:wander() end end
function on.touch(p, chicken)
  chicken:remove()
  caught[p.name] = (caught[p.name] or 0) + 1
  score(p, 1)
  if caught[p.name] == 3 then win(p) end
end

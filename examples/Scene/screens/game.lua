-- Screens: a small level with each in-game window of the client: characters to pick, things in hand (inventory),
-- a recipe made by hand (crafting), the atlas, a character sheet, and a keeper with a shop in front of the spawn.
-- textures/stone.png is drawn by the level tool from its starter's textures/stone.lua.
card { name = "Screens", blurb = "Every window of the game." }
texts { shop_title = "Shop", knight_name = "Knight", strength_name = "Strength" }
blocks { stone = { look = "stone" } }
items { stone = { kind = "block", block = "stone", count = 16 } }
recipes { stone = { needs = { stone = 1 } } }
kit "start" { "stone" }
rules { characters = "pick", character_sheet = true }
characters { knight = { name = "knight_name" } }
attributes { strength = { 10, name = "strength_name" } }
atlas {}
menu "shop" { title = "shop_title", { id = "stone", item = "stone", count = 4 } }
map {
  size = { 32, 16, 32 },
  fill { from = { 0, 0, 0 }, to = { 31, 7, 31 }, block = "stone" },
  spawn { name = "start", at = { 16, 16 }, facing = "north" },
  keeper { name = "seller", at = { 16, 8, 19 }, menu = "shop" },
}
function on.join(p) p:spawn("start"); p:equip("start") end

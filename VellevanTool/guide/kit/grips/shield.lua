-- The kit's shield grip: how a shield is carried in the left hand (rest) and raised (guard, played as it is raised),
-- written by role, so it fits any body.
moves {
  shield_rest = { length = 1, loop = true, { role = "arm", side = "left", at = { 0, 1 }, turn = { x = { -20, -20 } } } },
  shield_up = { length = 0.3, { role = "arm", side = "left", at = { 0, 0.3 }, turn = { x = { -20, -80 } } } },
}
grips { shield = { rest = "shield_rest", guard = "shield_up" } }

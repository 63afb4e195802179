-- The kit's tool grip: how a tool (a pick, a spade) is held (rest) and its dig (attacks), written by role, so it fits any body.
moves {
  tool_rest = { length = 1, loop = true, { role = "arm", side = "right", at = { 0, 1 }, turn = { x = { -20, -20 } } } },
  tool_dig = { length = 0.35, { role = "arm", side = "right", at = { 0, 0.12, 0.35 }, turn = { x = { -20, -110, -20 } } } },
}
grips { tool = { rest = "tool_rest", attacks = { "tool_dig" } } }

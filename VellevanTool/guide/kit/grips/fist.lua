-- The kit's fist grip: the empty hand's punch (attacks), written by role, so it fits any body. It has no rest:
-- an empty hand swings as it walks.
moves {
  fist_punch = { length = 0.25, { role = "arm", side = "right", at = { 0, 0.08, 0.25 }, turn = { x = { 0, -90, 0 } } } },
}
grips { fist = { attacks = { "fist_punch" } } }

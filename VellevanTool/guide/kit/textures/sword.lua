-- A sword: blank, its picture still to be drawn; paint it here and draw it again (vellevan draw sword).
size(16)
clear()

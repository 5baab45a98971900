// Feather disable GM2063
draw_set_alpha(0.5);
// Feather restore GM2063
draw_set_alpha(0.25);
#macro HALF global.half
// Feather disable once GM1041
HALF = 1 - "s";
// Feather disable GM2016 in *
show_debug_message(HALF);

// Feather disable GM2063
draw_set_alpha(0.5);
// Feather restore GM2063
draw_set_alpha(0.25);

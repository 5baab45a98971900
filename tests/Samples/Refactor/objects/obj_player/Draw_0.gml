draw_set_colour(c_red);
draw_self();

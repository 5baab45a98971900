draw_set_halign(fa_center);
draw_set_halign(fa_left);
draw_set_alpha(0.5);

draw_sprite(spr_missing, 0, 0, 0);
draw_sprite(spr_hero, 0, 0, 0);

var nearest = instance_nearest(x, y, obj_enemy);
event_user(0);
instance_create_depth(0, 0, 0, obj_enemy, { hp: 5, armour: 2 });
with (obj_enemy) event_user(1);
var pair = { q: 5 div 2 == 1.5, nearest };

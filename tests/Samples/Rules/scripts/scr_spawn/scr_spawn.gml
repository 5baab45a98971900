instance_create_depth(0, 0, 0, obj_enemy, { hp: 5, x: 1, armour: 2 });

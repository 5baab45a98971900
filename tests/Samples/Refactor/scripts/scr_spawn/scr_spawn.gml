function spawn_enemies(_count) {
	for (var i = 0; i < _count; i++) {
		instance_create_layer(0, 0, "Instances", obj_enemy);
	}
	return _count;
}

var total = spawn_enemies(3);
if (total == undefined) total = 0;

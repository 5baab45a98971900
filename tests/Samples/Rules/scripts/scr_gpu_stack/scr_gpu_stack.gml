function pop_only() {
	gpu_pop_state();
}
function push_some(_on) {
	if (_on) gpu_push_state();
}

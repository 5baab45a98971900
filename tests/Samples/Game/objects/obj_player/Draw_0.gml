draw_self();
gpu_push_state();

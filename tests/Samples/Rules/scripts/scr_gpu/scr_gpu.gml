gpu_push_state();
gpu_set_blendmode(bm_add);
gpu_pop_state();
gpu_set_fog(true, c_red, 0, 1);
